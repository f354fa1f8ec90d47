// The unified library's escape hatch to Fab's own website.
//
// The in-app library only holds what the user has already pulled down. Fab carries far more, so
// the library ends with a row that opens a Fab search in the user's browser.
//
// Needs no account and no API key: it is just a URL handed to the operating system.

using System;
using UnityEngine;

public class UnifiedLibraryFabLink : MonoBehaviour
{
    public StatusBarController statusBar;    // optional, resolved on demand

    public string searchPage = "https://www.fab.com/search";
    public string sellerName = "Quixel Megascans";
    public string listingType = "";        // Fab's listing-type id; empty for any

    // Longer than this and the label runs the button off its panel.
    public int labelMaxChars = 24;

    // Observable, so a caller can ask what a click did.
    public string lastUrl = "";
    public string lastMessage = "";

    public string UrlFor(string query)
    {
        string term = query == null ? "" : query.Trim();
        // The seller filter is always present, so even an empty query lands on that seller's
        // results.
        string url = searchPage + "?seller=" + Uri.EscapeDataString(sellerName);
        if (term.Length > 0)
        {
            url += "&q=" + Uri.EscapeDataString(term);
        }
        if (!string.IsNullOrEmpty(listingType))
        {
            url += "&listing_types=" + Uri.EscapeDataString(listingType);
        }
        return url;
    }

    // What the row reads: whatever the button would search for, cut down to labelMaxChars.
    public string ButtonLabel(string query)
    {
        string term = query == null ? "" : query.Trim();
        if (term.Length == 0) return "Browse Megascans on Fab...";
        // Cuts to labelMaxChars - 3 characters and adds "...", so the label stays within
        // labelMaxChars; with the default 24, a 30-character term becomes 21 characters plus
        // "...". The floor of 1 keeps Substring valid when labelMaxChars is 3 or less.
        if (term.Length > labelMaxChars)
            term = term.Substring(0, Mathf.Max(1, labelMaxChars - 3)) + "...";
        return "Search Megascans on Fab for \"" + term + "\"...";
    }

    public string Tooltip()
    {
        return "Opens fab.com in your browser on Quixel Megascans results. Every Megascan is free"
            + " there with an Epic account:\nsign in, Add to My Library, Download, then drop the"
            + " zip (or its folder) on JalnoNor to bring it in.";
    }

    // The panel owns the click, so the status bar has to be told from here rather than by a
    // handler on the button itself.
    public bool Open(string query)
    {
        // lastUrl is set before the attempt, so it also records the URL of a failed open.
        lastUrl = UrlFor(query);
        try
        {
            Application.OpenURL(lastUrl);
        }
        catch (Exception e)
        {
            lastMessage = "JalnoNor could not open your browser: " + e.Message;
            // On failure the status bar is told only if already assigned; the lookup happens only
            // on the success path.
            if (statusBar != null) statusBar.SetWarning(lastMessage);
            Debug.LogWarning("[FabLink] OpenURL failed for " + lastUrl + ": " + e);
            return false;
        }

        string term = query == null ? "" : query.Trim();
        lastMessage = (term.Length > 0
            ? "Opened Megascans on fab.com for \"" + term + "\"."
            : "Opened Megascans on fab.com.")
            + " Free with an Epic account: Add to My Library, Download, then drop the zip"
            + " on JalnoNor.";

        // Resolved after the browser call, so a missing status bar never blocks the open itself.
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null) statusBar.SetStatus(lastMessage);

        Debug.Log("[FabLink] " + lastUrl);
        return true;
    }
}
