#!/usr/bin/env python3
"""Rewrites the application's exclusion list: builds JalnoNor, GameViewEditor and NativeBridges together, leaves out every
file that reports an error, and builds again until the rest compiles.

    python3 tools/exclusions.py            # start from every file
    python3 tools/exclusions.py --keep     # start from the current list (faster, never re-adds)
"""
import os, re, subprocess, sys

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
PROJ = os.path.join(ROOT, "JalnoNor", "Assembly-CSharp.csproj")
PROJ_DIR = os.path.dirname(PROJ)
ERR = re.compile(r"^(?:\s*\d+>)?(.+?\.cs)\(\d+,\d+\): error (CS\d+)")
BEGIN = "  <ItemGroup Condition=\"'$(BuildAll)' != 'true'\">\n"

def read_list():
    text = open(PROJ).read()
    start = text.index(BEGIN) + len(BEGIN)
    end = text.index("  </ItemGroup>", start)
    return text, start, end, re.findall(r'<Compile Remove="([^"]+)" />\n', text[start:end])

def repeats():
    """Entries marked as repeats (the class stands in another, built file) stay on the list."""
    return dict(re.findall(r'<Compile Remove="([^"]+)" />( <!--[^\n]*-->)', read_list()[0]))

def write_list(files, fixed):
    text, start, end, _ = read_list()
    body = "".join('    <Compile Remove="%s" />%s\n' % (f, fixed.get(f, "")) for f in sorted(set(files) | set(fixed)))
    open(PROJ, "w").write(text[:start] + body + text[end:])

def build(first):
    cmd = ["dotnet", "build", PROJ, "-nologo", "-v:q", "-clp:NoSummary", "-p:NoWarn=CS0618%3BCS8632%3BCS0162%3BCS0168"]
    if not first:
        cmd += ["--no-restore", "-p:BuildProjectReferences=false"]
    out = subprocess.run(cmd, capture_output=True, text=True, cwd=ROOT).stdout
    bad, stub_errors = set(), []
    for line in out.splitlines():
        m = ERR.match(line)
        if not m:
            if " error " in line:
                stub_errors.append(line)
            continue
        path = os.path.relpath(os.path.normpath(m.group(1)), PROJ_DIR)
        if "Assembly-CSharp.csproj" not in line:
            stub_errors.append(line)
        else:
            bad.add(path)
    return bad, stub_errors

def main():
    fixed = repeats()
    excluded = set(read_list()[3]) if "--keep" in sys.argv else set()
    first = True
    while True:
        write_list(excluded, fixed)
        bad, stub_errors = build(first)
        if stub_errors and not bad:
            print("\n".join(stub_errors[:40]))
            sys.exit("a referenced project does not build")
        first = False
        new = bad - excluded - set(fixed)
        print("left out %d more, %d in all" % (len(new), len(excluded | new)), flush=True)
        if not new:
            break
        excluded |= new
    write_list(excluded, fixed)

if __name__ == "__main__":
    main()
