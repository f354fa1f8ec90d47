using System;
using UnityEngine;
using UnityEngine.UIElements;

/// The script menu a jar opens with right-click or with its own caret.
public static class JarSwatchMenu
{
    /// Set by whoever owns the one open menu, so an action here can close it
    /// without this class having to hold a reference to that owner.
    public static Action closeAll;

    public static VisualElement Build(JarSwatch jar, JarSwatchController owner, PersonalLibrary library, PersonalLibraryWindowController libraryWindow, PaintPickerWindowController realPaints, ColorFavoritesController favorites)
    {
        if (jar == null || owner == null)
        {
            return null;
        }

        var menu = new VisualElement();
        menu.name = "jar-swatch-menu";
        menu.AddToClassList("ref-window-menu");
        // Built hidden; the owner shows it once it is placed.
        menu.style.display = DisplayStyle.None;

        // Every item closes the menu before running its action.
        menu.Add(Item("Paint With This", "Set the brush color to this paint. Same as clicking the glass.", () => owner.Apply(jar)));

        // The two library verbs only appear once the library is ready.
        var libraryReady = libraryWindow != null && libraryWindow.libraryReady;

        // A missing library window counts as not ready, so both library items are omitted.
        if (libraryReady)
        {
            menu.Add(Item("Add To Personal Library", "Keep this paint outside this project, so it is there in every other one.", () => AddToLibrary(jar, owner, library)));
        }

        if (libraryReady)
        {
            menu.Add(Item("Open Personal Library", "Show everything you have kept: paints, colors, textures, brushes and references.", () => libraryWindow.SetOpen(true)));
        }

        menu.Add(Separator());

        if (realPaints != null)
        {
            menu.Add(Item("Find Similar Paints", "Open Real Paints and rank every bottle by how close it is to this one.", () => OpenSimilar(jar, owner, realPaints)));
        }

        if (favorites != null)
        {
            menu.Add(Item("Add To Favorites", "Put this color on the favorites strip beside the color circle.", () => AddToFavorites(jar, owner, favorites)));
        }

        menu.Add(Separator());

        var copyCode = Item("Copy Code", "Copy this paint's catalog code, ready to paste into an order.", () => CopyCode(jar, owner));

        // The item stays in the menu but disabled, with a tooltip explaining why.
        if (string.IsNullOrEmpty(jar.code))
        {
            copyCode.SetEnabled(false);
            copyCode.tooltip = jar.brand + " sells this paint by name, not by a catalog number - there is no code to copy. Use Copy Hex, or the name on the label.";
        }

        menu.Add(copyCode);
        menu.Add(Item("Copy Hex", "Copy this paint's color as a hex value.", () => CopyHex(jar, owner)));

        menu.Add(Separator());

        menu.Add(Item("Put Away", "Take this jar off the shelf. Alt+click the glass does the same.", () => owner.Remove(jar)));

        return menu;
    }

    // ------------------------------------------------------------------
    // Actions
    // ------------------------------------------------------------------

    private static void AddToLibrary(JarSwatch jar, JarSwatchController owner, PersonalLibrary library)
    {
        if (library == null)
        {
            owner.Warn("The Personal Library is not available in this build.");
            return;
        }

        // Loading first, so the paint is added to the stored library rather than an unloaded one.
        library.EnsureLoaded();
        library.AddRealPaint(jar.brand, jar.line, jar.code, jar.paintName, jar.hex, jar.color);
    }

    /// Apply first, then open, so the picker ranks against this jar's colour.
    private static void OpenSimilar(JarSwatch jar, JarSwatchController owner, PaintPickerWindowController realPaints)
    {
        // Apply also notes the use and updates the status line before the picker opens.
        owner.Apply(jar);
        realPaints.SetOpen(true);
    }

    /// AddCurrent() stores the working colour, which Apply has just set to
    /// this jar's colour.
    private static void AddToFavorites(JarSwatch jar, JarSwatchController owner, ColorFavoritesController favorites)
    {
        owner.Apply(jar);
        favorites.AddCurrent();
        // This message replaces the one Apply just put on the status line.
        owner.Say("Added " + jar.DisplayName() + " to your favorites");
    }

    private static void CopyCode(JarSwatch jar, JarSwatchController owner)
    {
        // The brand goes with the code, so the number is unambiguous.
        var text = (jar.brand + " " + jar.code).Trim();

        GUIUtility.systemCopyBuffer = text;
        owner.Say("Copied " + text);
    }

    private static void CopyHex(JarSwatch jar, JarSwatchController owner)
    {
        // The stored hex wins; the colour is converted only when no hex was given.
        var hex = !string.IsNullOrEmpty(jar.hex) ? jar.hex : LibraryItem.ColorToHex(jar.color);

        GUIUtility.systemCopyBuffer = hex;
        owner.Say("Copied " + hex);
    }

    // ------------------------------------------------------------------
    // Menu building
    // ------------------------------------------------------------------

    private static Button Item(string text, string tooltip, Action action)
    {
        var button = new Button();
        button.text = text;
        button.tooltip = tooltip;
        button.AddToClassList("ref-window-menu-item");

        button.clicked += () =>
        {
            // The menu closes before the action runs, so an action that opens another menu or
            // removes the jar sees no stale menu.
            CloseAll();

            if (action != null)
            {
                action();
            }
        };

        return button;
    }

    /// A separator line is its own element, styled by .ref-window-menu-sep.
    private static VisualElement Separator()
    {
        var sep = new VisualElement();
        sep.AddToClassList("ref-window-menu-sep");
        // Ignoring pointer picks lets clicks on the separator fall through.
        sep.pickingMode = PickingMode.Ignore;
        return sep;
    }

    private static void CloseAll()
    {
        if (closeAll != null)
        {
            closeAll();
        }
    }
}
