/*
 * Builds the Destination section of the export window and keeps it in step with the owner's plan.
 * Build creates the controls once and wires the name field and keep toggle to write straight into
 * owner.plan and call owner.Refresh. RefreshFiles recomputes the planned file list, caches it in
 * lastFiles and singleFile, and updates the rows from that cache. The reveal button, Browse,
 * LastFiles and FileCount all read the cache, so they reflect the plan only as of the last
 * RefreshFiles. Browse writes the chosen folder and stem back into the plan, then calls Sync to
 * update the controls and owner.Refresh.
 */
using System;
using System.Collections.Generic;

using JalnoNor.Export;

using UnityEngine;
using UnityEngine.UIElements;

using TriLibCore.SFB;

//Where the files go, and what they are called.

public class ExportWindowDestination
{
    /// <summary>
    /// Set in Build; every other method reads owner.plan through it, and only OnRevealFolder checks
    /// it for null, so Build must run first.
    /// </summary>
    public ExportWindow owner;

    public VisualElement root;

    public VisualElement folderRow;
    public VisualElement nameRow;

    public Button folderBtn;

    public Label pathLabel;

    public TextField stemField;
    public Button browseBtn;

    public Label filesLine;

    public Toggle keepToggle;

    /// <summary>
    /// True only when the last RefreshFiles produced exactly one file; it hides the name row,
    /// changes the path label, and makes Browse use a save panel instead of a folder picker.
    /// </summary>
    public bool singleFile;

    //Files the current plan produces, kept from the last refresh so Browse does not recompute them.
    List<string> lastFiles = new List<string>();

    public void Build(VisualElement parent, ExportWindow win)
    {
        owner = win;
        root = new VisualElement();
        root.style.marginLeft = 12f;
        root.style.marginRight = 12f;
        root.Add(ExportWindow.SectionLabel("DESTINATION", 14f));

        folderRow = new VisualElement();
        folderRow.style.flexDirection = FlexDirection.Row;
        folderRow.style.alignItems = Align.Center;
        folderRow.style.marginBottom = 4f;

        // Its enabled state, opacity and tooltip are overwritten in RefreshFiles according to
        // whether a folder is set.
        folderBtn = WindowChromeButtons.CreateIconButton("Icons/folder", "Show the enclosing folder", OnRevealFolder, false);
        folderBtn.style.flexShrink = 0f;
        folderBtn.style.marginRight = 8f;
        folderRow.Add(folderBtn);

        pathLabel = new Label("");
        pathLabel.style.flexGrow = 1f;
        pathLabel.style.flexShrink = 1f;
        // A zero minimum width lets the label shrink below its text width so the ellipsis can
        // apply, while Browse keeps its size because its flexShrink is 0.
        pathLabel.style.minWidth = 0f;
        pathLabel.style.fontSize = 11f;
        pathLabel.style.color = win.textDimColor;
        pathLabel.style.overflow = Overflow.Hidden;
        pathLabel.style.textOverflow = TextOverflow.Ellipsis;
        pathLabel.style.whiteSpace = WhiteSpace.NoWrap;
        pathLabel.style.marginRight = 6f;
        folderRow.Add(pathLabel);

        browseBtn = new Button(OnBrowse);
        browseBtn.text = "Browse...";
        browseBtn.AddToClassList("tbtn");
        browseBtn.style.flexShrink = 0f;
        folderRow.Add(browseBtn);

        root.Add(folderRow);

        nameRow = new VisualElement();
        nameRow.style.flexDirection = FlexDirection.Row;
        nameRow.style.alignItems = Align.Center;
        nameRow.style.marginBottom = 4f;

        Label nameLbl = new Label("Name");
        nameLbl.style.width = 84f;
        nameLbl.style.flexShrink = 0f;
        nameLbl.style.fontSize = 11f;
        nameLbl.style.color = win.textColor;
        nameRow.Add(nameLbl);

        stemField = new TextField();
        // Not delayed, so the callback fires on every keystroke and the file list updates while
        // typing rather than on focus loss.
        stemField.isDelayed = false;
        stemField.tooltip = "The file name the suffixes hang off. Type _ alone to name each file after its submesh instead.";
        stemField.style.flexGrow = 1f;
        stemField.style.minWidth = 0f;
        ToolbarNumberField.Apply(stemField);
        // Seeding without notify keeps the callback below from running, and calling owner.Refresh,
        // while the window is still being built.
        stemField.SetValueWithoutNotify(owner.plan.stem);
        stemField.RegisterValueChangedCallback((ChangeEvent<string> evt) =>
        {
            owner.plan.stem = evt.newValue;
            owner.Refresh();
        });
        nameRow.Add(stemField);

        root.Add(nameRow);

        filesLine = new Label("");
        filesLine.style.whiteSpace = WhiteSpace.Normal;
        filesLine.style.fontSize = 11f;
        filesLine.style.color = win.textDimColor;
        filesLine.style.marginTop = 2f;
        filesLine.style.marginBottom = 6f;
        root.Add(filesLine);

        keepToggle = new Toggle();
        keepToggle.label = "Keep saving to this destination";
        keepToggle.tooltip = "Remember this folder and name so the toolbar Export button writes here again with no window. Export As... reopens this window.";
        // Seeded without notify for the same reason as the name field.
        keepToggle.SetValueWithoutNotify(owner.plan.keepLink);
        keepToggle.RegisterValueChangedCallback((ChangeEvent<bool> evt) =>
        {
            owner.plan.keepLink = evt.newValue;
            owner.Refresh();
        });
        ExportWindow.StyleToggle(keepToggle, win);
        CheckboxToggle.Attach(keepToggle, win.theme);
        root.Add(keepToggle);

        parent.Add(root);
    }

    //Push the plan's stem and keep setting back into the controls.
    public void Sync()
    {
        if (stemField != null)
        {
            // Without notify, so pushing plan values back does not re-enter the callbacks and
            // trigger another owner.Refresh.
            stemField.SetValueWithoutNotify(owner.plan.stem);
        }
        CheckboxToggle.Set(keepToggle, owner.plan.keepLink, owner.theme);
    }

    //The file list, and the controls that hang off it. The full path goes in the tooltip where truncation cannot hide it.
    public void RefreshFiles()
    {
        List<string> skipped = new List<string>();
        bool iconActive = owner.IconActive();
        if (iconActive)
        {
            // Icon export plans exactly one file, named by the icon exporter from the stem, or
            // from the model name when the stem is empty.
            lastFiles = new List<string>();
            lastFiles.Add(owner.iconExporter.PlannedFileName(string.IsNullOrEmpty(owner.plan.stem) ? owner.ModelName() : owner.plan.stem));
        }
        else
        {
            // Otherwise ExportPlanFileList builds the list from the plan and both exporters; a new
            // list replaces lastFiles on each refresh.
            lastFiles = ExportPlanFileList.Files(owner.plan, owner.layeredExporter, owner.pbrExporter, owner.ModelName(), skipped);
        }
        // A count of zero counts as several: singleFile is false, so the name row shows and Browse
        // opens the folder picker.
        singleFile = lastFiles.Count == 1;

        if (folderBtn != null)
        {
            // Without a folder there is nothing to reveal, so the button is disabled and dimmed to
            // 0.45 opacity.
            bool hasFolder = !string.IsNullOrEmpty(owner.plan.folder);
            folderBtn.SetEnabled(hasFolder);
            folderBtn.style.opacity = hasFolder ? 1f : 0.45f;
            folderBtn.tooltip = hasFolder ? "Show the enclosing folder" : "Show the enclosing folder - pick a destination first";
        }

        //A single file takes its name from the save panel, so the name row shows only when writing several files into a folder.
        if (nameRow != null)
        {
            nameRow.style.display = singleFile ? DisplayStyle.None : DisplayStyle.Flex;
        }

        if (pathLabel != null)
        {
            if (string.IsNullOrEmpty(owner.plan.folder))
            {
                pathLabel.text = singleFile ? "(choose a file)" : "(choose a folder)";
            }
            else if (singleFile)
            {
                // With one file the label shows the full target, the folder joined with that
                // file's name, e.g. folder "out" and file "rock.obj" give "out" plus separator
                // plus "rock.obj".
                pathLabel.text = System.IO.Path.Combine(owner.plan.folder, lastFiles[0]);
            }
            else
            {
                pathLabel.text = owner.plan.folder;
            }

            pathLabel.tooltip = pathLabel.text;
        }

        if (filesLine != null)
        {
            string describe = ExportPlanFileList.Describe(lastFiles, 6);
            // The STL note is appended after Describe, so it follows whatever file list text
            // Describe produced.
            if (owner.plan.meshFormat == MeshExportFormat.Stl)
            {
                describe += ". STL carries geometry only";
            }

            //With several files, name the folder they are written into.
            if (!string.IsNullOrEmpty(owner.plan.folder) && !singleFile)
            {
                // The replacement only takes effect if Describe's text contains exactly "Writes N
                // files:"; otherwise the text is left as it is. Trailing separators are trimmed
                // first so GetFileName returns the last folder name rather than an empty string,
                // e.g. "D:/exports/" gives "Writes 3 files to exports:".
                describe = describe.Replace("Writes " + lastFiles.Count + " files:", "Writes " + lastFiles.Count + " files to " + System.IO.Path.GetFileName(owner.plan.folder.TrimEnd('\\', '/')) + ":");
            }

            filesLine.text = describe;
        }

        if (keepToggle != null)
        {
            //Hidden while the icon is active.
            keepToggle.style.display = iconActive ? DisplayStyle.None : DisplayStyle.Flex;

            // Keeping needs texture export on, no PBR set and no icon; when disabled, the toggle's
            // value and plan.keepLink are left unchanged.
            bool canKeep = owner.plan.exportTextures && !owner.plan.pbrSet && !iconActive;
            keepToggle.SetEnabled(canKeep);
            keepToggle.style.opacity = canKeep ? 1f : 0.45f;
        }
    }

    void OnRevealFolder()
    {
        if (owner == null || string.IsNullOrEmpty(owner.plan.folder))
        {
            return;
        }

        //A single-file destination reveals the file itself once it exists; otherwise the folder.
        string target = owner.plan.folder;
        // If the single file does not exist yet, the folder is revealed instead.
        if (singleFile && lastFiles != null && lastFiles.Count == 1)
        {
            string guess = System.IO.Path.Combine(owner.plan.folder, lastFiles[0]);
            if (System.IO.File.Exists(guess))
            {
                target = guess;
            }
        }

        // On failure the reveal helper's lastError text is passed to owner.Report.
        if (!RevealInFileBrowser.Show(target))
        {
            owner.Report(RevealInFileBrowser.lastError);
        }
    }

    //The file list the last RefreshFiles produced.
    public List<string> LastFiles()
    {
        // Returns the cached list itself rather than a copy, so a caller that edits it changes
        // what Browse and the reveal button read.
        if (lastFiles == null)
        {
            return new List<string>();
        }
        return lastFiles;
    }

    public int FileCount()
    {
        return lastFiles == null ? 0 : lastFiles.Count;
    }

    /// <summary>
    /// Chooses the default start location category: a texture export purpose when textures are
    /// written, otherwise a model one.
    /// </summary>
    FolderPurpose Purpose()
    {
        if (!owner.plan.exportTextures)
        {
            return FolderPurpose.ExportModel;
        }

        return FolderPurpose.ExportTexture;
    }

    void OnBrowse()
    {
        Browse();
    }

    //A single file is picked with a save panel, several files with a folder picker.
    public void Browse()
    {
        // The plan's folder is preferred; FolderRouter only supplies a start when no folder is set
        // yet.
        string start = string.IsNullOrEmpty(owner.plan.folder) ? FolderRouter.Start(Purpose()) : owner.plan.folder;

        if (singleFile && lastFiles.Count == 1)
        {
            // The planned name seeds the save panel, e.g. "rock.obj" gives extension "obj" without
            // the dot and default name "rock".
            string ext = System.IO.Path.GetExtension(lastFiles[0]).TrimStart('.');
            string stem = System.IO.Path.GetFileNameWithoutExtension(lastFiles[0]);
            ItemWithStream pick = NativeDialogs.SaveFilePanel("Export", start, stem, ext);
            if (pick == null || string.IsNullOrEmpty(pick.Name))
            {
                owner.Report("Export destination unchanged.");
                return;
            }

            // The picked name goes through SaveFileExtension.Ensure with the expected extension
            // before being split into plan folder and stem.
            string saved = SaveFileExtension.Ensure(pick.Name, ext);
            owner.plan.folder = System.IO.Path.GetDirectoryName(saved);
            owner.plan.stem = System.IO.Path.GetFileNameWithoutExtension(saved);
            // Sync runs before Refresh so the name field shows the stem taken from the save panel.
            Sync();
            owner.Refresh();
            return;
        }

        string picked = ModernFolderPicker.PickFolder("Choose Export Folder", start);
        if (string.IsNullOrEmpty(picked))
        {
            owner.Report("Export destination unchanged.");
            return;
        }

        owner.plan.folder = picked;
        // An empty stem is filled with the model name so the files written into the folder have a
        // base name.
        if (string.IsNullOrEmpty(owner.plan.stem))
        {
            owner.plan.stem = owner.ModelName();
        }

        Sync();
        owner.Refresh();
    }
}
