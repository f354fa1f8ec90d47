#!/usr/bin/env python3
"""Regenerates the listed blocks of 003_JalnoNor/src/TestSceneSetup.Start.cs from the sources:
one component per TestSceneSetup field that the pieces leave unassigned, the components the app
looks up (FindObjectOfType) or holds in public fields that nothing adds, and the wiring of each
made component's public fields from the references of the same type (a field named like the
reference wins; a field the class fills itself from a scene search is left to it).
Run it again once more classes exist:  python3 tools/tss_start.py
"""
import glob, os, re

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
SRC = os.path.join(ROOT, "003_JalnoNor", "src")
START = os.path.join(SRC, "TestSceneSetup.Start.cs")
APP = ("003_JalnoNor", "004_GameViewEditor", "005_part")
FIND = r"Find(?:Objects?OfType|FirstObjectByType|AnyObjectByType)"

texts, cls = {}, {}
for root in APP + ("stubs",):
    for f in glob.glob(os.path.join(ROOT, root, "**", "*.cs"), recursive=True):
        rel = os.path.relpath(f, ROOT)
        if "/out/" in rel or "/obj/" in rel or rel.endswith("TestSceneSetup.Start.cs"):
            continue
        t = open(f, encoding="utf-8", errors="ignore").read()
        texts[rel] = t
        for m in re.finditer(r"\bclass\s+(\w+)(?:<[^>]*>)?\s*(?::\s*([\w.<>, ]+))?", t):
            cls.setdefault(m.group(1), []).append((rel, (m.group(2) or "").split(",")[0].strip()))

def files(n): return list(dict.fromkeys(f for f, b in cls.get(n, [])))
def appfiles(n): return [f for f in files(n) if f.startswith(APP)]
def bases(n): return [b.split(".")[-1].split("<")[0] for f, b in cls.get(n, []) if b]
def abstract(n): return any(re.search(r"(abstract|static)\s+(partial\s+)?class\s+" + n + r"\b", texts[f]) for f in appfiles(n))

def component(n, depth=0):
    if n in ("MonoBehaviour", "Component", "Behaviour"):
        return True
    return depth < 12 and any(b != n and component(b, depth + 1) for b in bases(n))

def body(t, start):
    i = t.find("{", start)
    if i < 0:
        return ""
    d = 0
    for j in range(i, len(t)):
        d += {"{": 1, "}": -1}.get(t[j], 0)
        if d == 0:
            return t[i + 1:j]
    return t[i + 1:]

def top(b):
    out, d = [], 0
    for c in b:
        if c in "{}":
            d += 1 if c == "{" else -1
        elif d == 0:
            out.append(c)
    return "".join(out)

FIELD = re.compile(r"(?:^|[;\]\n])\s*public\s+(?!static|const|readonly|override|virtual|abstract|event|delegate|enum|class|struct|interface|new\b)"
                   r"([A-Z][\w.]*(?:<[\w., ]+>)?(?:\[\])?)\s+(\w+)\s*(?:=(?!>)[^;]*)?;")

def pubfields(n, seen=None):
    seen = seen or set()
    if n in seen:
        return []
    seen.add(n)
    out = []
    for f in files(n):
        for m in re.finditer(r"\bclass\s+" + n + r"\b[^{;]*", texts[f]):
            out += [(a.split(".")[-1], b) for a, b in FIELD.findall(top(body(texts[f], m.end())))]
    for b in bases(n):
        if b not in ("MonoBehaviour", "Component", "ScriptableObject", "Behaviour"):
            out += pubfields(b, seen)
    return list(dict((b, (a, b)) for a, b in reversed(out)).values())[::-1]

pieces = "\n".join(open(os.path.join(SRC, "TestSceneSetup.%s.cs" % p)).read() for p in "2345")
coro = open(os.path.join(SRC, "TestSceneSetup.4.cs")).read()
main = open(os.path.join(SRC, "TestSceneSetup.cs")).read()
start = open(START).read()
allapp = "\n".join(t for f, t in texts.items() if f.startswith(APP))

def assigned(name, text): return re.search(r"(?<![\w.])" + name + r"\s*=(?!=)", text)

fields = re.findall(r"^\s{4}(?:public\s+)?([A-Z][\w.]*)\s+(\w+)\s*;", main.split("{", 1)[1], re.M)
PLAIN = {"Shader", "Mesh", "Material", "GameObject", "VisualTreeAsset", "StyleSheet", "PanelSettings", "Renderer", "Transform"}
HAND = {"UIDocument": "uiDoc", "AppManager": "appManager", "OrbitCamera": "orbitCam", "DecalManager": "decalManager",
        "DecalBridge": "decalBridge", "DecalCompositor": "decalCompositor", "PatternProjector": "patternProjector"}
FACTORIES = {"furFactory", "scaleFactory", "rustFactory", "featherFactory"}
used = lambda t: any(re.search(r"\b" + t + r"\b", x) for f, x in texts.items() if f.startswith(APP) and "TestSceneSetup" not in f)
create = [(t.split(".")[-1], n, t) for t, n in fields
          if t not in PLAIN | set(HAND) and not t.startswith("FastObjImporter") and n not in FACTORIES
          and not assigned(n, pieces) and (cls.get(t.split(".")[-1]) or re.search(r"\b" + n + r"\b", pieces) or used(t.split(".")[-1]))]

local = re.compile(r"^\s+([\w.]+) (\w+) = (?:appObj\.AddComponent|GetOrAdd\w+)<[\w.]+>\(\);", re.M)
GENERATED = ("        // One component per field", "        // Components the app looks up")
cut = start.index(GENERATED[0])
rest = start[start.index("\n\n", start.index(GENERATED[1])):start.index("        // Each component gets the references")]
hand = [(t.split(".")[-1], n) for t, n in local.findall(start[:cut]) + local.findall(rest)] + list(HAND.items())
appsub = re.findall(r"appManager\.(\w+) = GetOrAddBackend<(\w+)>\(\);", start)

fieldtypes = {t.split(".")[-1] for t, n in fields}
added = {x.split(".")[-1] for x in re.findall(r"(?:AddComponent|GetOrAddBackend|GetOrAddUI|AddBackend|AddUI)<([\w.]+)>", allapp.replace(start, ""))}
known = fieldtypes | {t for t, n in hand} | {t for n, t in appsub}
LEFT_OUT = ("JalsaVoRealtime",)  # its file stays out of the build with the Gaussian viewer

def wanted(t):
    return (t not in LEFT_OUT and not t.startswith("Ribbon") and t not in added and t not in known
            and appfiles(t) and not abstract(t) and component(t))

queue = sorted(t for t in set(x.split(".")[-1] for x in re.findall(FIND + r"<([\w.]+)>", allapp)) if wanted(t))
scan = [t for t, n, full in create] + [t for t, n in hand] + [t for n, t in appsub]
seen, closure = set(queue), []
while scan or queue:
    if queue:
        closure.append(queue[0])
        scan.append(queue.pop(0))
        continue
    t = scan.pop(0)
    for ft, fn in (pubfields(t) if cls.get(t) else []):
        if ft not in seen and wanted(ft):
            seen.add(ft)
            queue.append(ft)

names = {n for t, n in fields} | {n for t, n in hand}
def lc(t):
    m = re.match(r"[A-Z]+(?=[A-Z][a-z])|[A-Z]", t)
    n = m.group(0).lower() + t[m.end():]
    return n if n not in names else n + "Part"
clos = [(t, lc(t)) for t in sorted(closure)]
usings = set(re.findall(r"^using ([\w.]+);", start, re.M))
def qual(t):
    for f in appfiles(t):
        m = re.search(r"namespace\s+([\w.]+)", texts[f])
        if m and m.group(1) not in usings:
            return m.group(1) + "." + t
    return t

late = set(re.findall(r"^\s*(\w+)\s*=\s*GetOrAdd", coro, re.M))
avail = {}
for t, n in fields:
    if n not in late and t.split(".")[-1] not in PLAIN - {"Renderer"}:
        avail.setdefault(t.split(".")[-1], []).append(n)
for t, n in hand + clos:
    if n not in avail.setdefault(t, []):
        avail[t].append(n)
for n, t in appsub:
    avail.setdefault(t, []).append("appManager." + n)
avail["Camera"] = ["viewCamera"]
CAMERAS = {"viewCamera", "mainCamera", "targetCamera", "cam", "camera", "sceneCamera", "mainCam"}

def wire(var, typ):
    txt = "".join(texts[f] for f in files(typ))
    for ft, fn in pubfields(typ):
        c = avail.get(ft, [])
        if not c or (ft == "Camera" and fn not in CAMERAS):
            continue
        short = [x.split(".")[-1] for x in c]
        v = c[short.index(fn)] if fn in short else (c[0] if len(c) == 1 else None)
        if v is None or v in (var, var + "." + fn) or re.search(r"(?<![\w.])" + re.escape(var) + r"\." + fn + r"\s*=(?!=)", pieces):
            continue
        if re.search(r"\b" + fn + r"\s*(?:==\s*null\)\s*\{?\s*" + fn + r"\s*=|\?\?=|=)\s*(?:" + fn + r"\s*(?:\?\?|!=\s*null\s*\?\s*" + fn + r"\s*:)\s*)?(?:\([^)]*\)\s*)?(?:UnityEngine\.)?(?:Object\.)?" + FIND, txt):
            continue
        yield "%s.%s = %s;" % (var, fn, v)

FACTORY_TYPES = {"furFactory": "FurFactoryController", "scaleFactory": "ScaleFactoryController",
                 "rustFactory": "LabFactoryController", "featherFactory": "LabFactoryController"}
targets = [(t, n) for t, n in hand if n not in FACTORIES] + [(t, "appManager." + n) for n, t in appsub]
targets += [(t, n) for t, n, full in create] + [(FACTORY_TYPES[n], n) for n in sorted(FACTORIES)] + clos
lines, decal = [], []
for t, n in targets:
    if cls.get(t):
        for l in wire(n, t):
            if l not in lines and l not in decal:
                (decal if re.match(r"(decalManager|decalBridge|decalCompositor|patternProjector)\.", l) else lines).append(l)

UI = re.compile(r"(Panel|Window|WindowController|Dialog|Overlay|Bar|Button|Menu|Toggle|Tint|Header|Legend|Fab|Row|Prompt|Cursor|Badge|Icons|Aligner|Scroller|Drag|Controller|Layer|Harness|Guide|Border|Highlight|Picker|Command|Receiver|Tool|Highlighter|Reveal|Gate|Watcher|Outline|Associations|Title|View|Capture)$")
def host(t): return "UI" if UI.search(t) else "Backend"
make = []
for t, n, full in create:
    line = "        %s = GetOrAdd%s<%s>();" % (n, host(t), full)
    make.append("        if (%s == null)\n    %s" % (n, line) if re.search(r"public\s+" + t + r"\s+" + n + r"\s*;", main) else line)

def replace(text, head, body_lines):
    i = text.index("\n", text.index(head)) + 1
    while text[i:].startswith("        //"):
        i = text.index("\n", i) + 1
    return text[:i] + "\n".join(body_lines) + text[text.index("\n\n", i):]

out = replace(start, GENERATED[0], make)
out = replace(out, GENERATED[1], ["        %s %s = GetOrAdd%s<%s>();" % (qual(t), n, host(t), qual(t)) for t, n in clos])
out = replace(out, "        // Each component gets the references", ["        " + l for l in lines])
i = out.index("        if (enableDecalSubsystem)\n        {\n            decalManager.paintEngine")
i = out.index("{\n", i) + 2
out = out[:i] + "\n".join("            " + l for l in decal) + out[out.index("\n        }\n", i):]
open(START, "w").write(out)
print("%d fields made, %d looked-up components, %d wiring lines" % (len(make), len(clos), len(lines) + len(decal)))
