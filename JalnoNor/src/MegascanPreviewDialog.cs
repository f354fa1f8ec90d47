using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

// A Megascan listing shown the way the Library shows a paint library: the picture big, the title
// with who made it, the facts, the description, what to do with the file when it is downloaded,
// and the licence lines. Two buttons, like everywhere else: Close and "Get this on Fab".
//
// Over the Library document it is the same arrangement as the other picking dialogs there: a
// VisualElement filling the screen, a dark backdrop, and a box. Esc closes it.
//
// Opening it contacts fab.com (the picture, and the English description from the listing's own
// page). A setup with PBR off contacts nothing. The picture and the description both end up in the
// entry's caches, so a listing that has been opened once opens from memory the next time, and
// offline. Sizes of type come from the stylesheet, never set here.
public class MegascanPreviewDialog : MonoBehaviour
{
    public Color choiceBorderColor = new Color(0.204f, 0.878f, 0.408f, 1f);
    public float choiceBorderWidth = 2f;
    public int boxWidth = 600;
    // The picture's shape: Fab's pictures are 16:9. Height follows the box, so it does not move
    // while the text is written and the description loads.
    public float pictureAspect = 16f / 9f;
    // The description sits in a scroll area with about this much height.
    public float descriptionMaxHeight = 150f;
    public int timeoutSeconds = 20;
    // Only this many full size pictures are kept, so a long session does not keep every
    // picture it has looked at.
    public int maxBigCached = 8;

    [HideInInspector] public UIDocument uiDocument; // the Library's document. Set when the panel is made.
    [HideInInspector] public UnifiedLibraryThumbs thumbs;
    [HideInInspector] public OnlineThumbnailDiskCache disk;
    [HideInInspector] public OnlineMaterialCatalog pbrCatalog;

    // How many times each thing was fetched this run. A cached listing uses the saved copy.
    [HideInInspector] public int pictureDownloads;
    [HideInInspector] public int descriptionDownloads;

    public Action<UnifiedLibraryEntry> OnGetOnFab; // the Get button: the listing URL, for the browser
    public Color nonCommercialColor = new Color(1f, 0.62f, 0.25f, 1f);
    public string disclaimer =
        "Fab is run independently by Epic Games. JalnoNor is not affiliated with Fab, Quixel or Epic Games: we do not endorse them and they do not endorse us. We just think it is a great place to find assets.";
    public string shownTitle = "";         // what the dialog is showing, for the tests
    public string lastPictureError = "";
    public string lastDescriptionError = "";

    public string howTo =
        "On Fab: sign in, Add to My Library, Download. Then drop the zip (or its folder) on JalnoNor to bring it in.";

    VisualElement overlay;
    VisualElement picture;
    Label pictureNote;
    Label descLabel;
    UnifiedLibraryEntry shown;
    readonly Dictionary<string, Texture2D> bigCache = new Dictionary<string, Texture2D>();
    readonly List<string> bigOrder = new List<string>();
    int serial; // closing the dialog stops its downloads from painting somewhere else

    /// <summary>
    /// overlay is set in Show and cleared in Close, so this is true only between the two.
    /// </summary>
    public bool IsShowing { get { return overlay != null; } }

    // Which site the listing belongs to. Where nothing said so, it is a Fab listing (the only kind
    // there were before the other sites came in).
    public static string SiteOf(FabListing f)
    {
        // An empty site counts the same as a missing one.
        return f != null && !string.IsNullOrEmpty(f.site) ? f.site : "fab.com";
    }

    public bool Show(UnifiedLibraryEntry e)
    {
        // Show always closes first, so a second Show replaces the dialog rather than stacking it,
        // and the serial moves on for the old fetches.
        Close();
        if (e == null || e.fab == null) return false;

        var doc = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (doc == null) return false;
        // The overlay goes into the element with class "app" when there is one, otherwise into the
        // document root.
        var root = doc.Q(null, "app") ?? doc;

        FabListing f = e.fab;
        shown = e;
        shownTitle = e.title;
        serial++;
        // Each fetch takes this copy and paints only while it still equals serial. Show then Close
        // then Show gives serials 1, 2, 3, so a fetch started with 1 is ignored.
        int mySerial = serial;

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        // focusable, so Esc reaches the keyboard shortcut below.
        overlay.focusable = true;
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Cmd or Ctrl with Period closes as well as Esc. StopPropagation keeps the Library
            // from acting on the same key.
            if (evt.keyCode == KeyCode.Escape || (evt.keyCode == KeyCode.Period && (evt.commandKey || evt.ctrlKey)))
            {
                Close();
                evt.StopPropagation();
            }
            else if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                // Enter opens the Fab page, which is about the only thing you would "do" from here
                GetOnFab();
                evt.StopPropagation();
            }
        });

        var dialog = new VisualElement();
        dialog.AddToClassList("modal-box");
        dialog.AddToClassList("megascan-preview-box");
        dialog.style.width = boxWidth;
        // The border is the choice mark for this dialog and is set here; all the text goes through
        // modal-box and the stylesheet.
        dialog.style.borderTopColor = dialog.style.borderBottomColor
            = dialog.style.borderLeftColor = dialog.style.borderRightColor = choiceBorderColor;
        dialog.style.borderTopWidth = dialog.style.borderBottomWidth
            = dialog.style.borderLeftWidth = dialog.style.borderRightWidth = choiceBorderWidth;
        overlay.Add(dialog);

        // The picture first, the way a file explorer shows it. The same texture the tile shows,
        // held until the big one arrives.
        float pictureWidth = boxWidth - 36f - 2f * choiceBorderWidth;
        picture = new VisualElement();
        picture.AddToClassList("megascan-preview-picture");
        // The floor of 0.1 keeps a zero or negative aspect from dividing by zero or giving a
        // negative height.
        picture.style.height = Mathf.Round(pictureWidth / Mathf.Max(0.1f, pictureAspect));
        picture.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        dialog.Add(picture);
        pictureNote = new Label("");
        pictureNote.AddToClassList("megascan-preview-picture-note");
        // Clicks pass through the note.
        pictureNote.pickingMode = PickingMode.Ignore;
        picture.Add(pictureNote);

        Texture2D small = thumbs != null && !string.IsNullOrEmpty(e.thumbKey) ? thumbs.Get(e.thumbKey) : null;
        Texture2D big;
        if (!string.IsNullOrEmpty(f.bigUrl) && bigCache.TryGetValue(f.bigUrl, out big) && big != null)
            SetPicture(big);
        else
        {
            if (small != null) SetPicture(small);
            // When bigUrl equals the tile's key, the small texture already is that picture, so
            // nothing is fetched.
            if (!string.IsNullOrEmpty(f.bigUrl) && f.bigUrl != e.thumbKey)
                StartCoroutine(FetchPicture(f.bigUrl, mySerial, small != null));
            else if (small == null) SetNote("No picture for this one.");
        }

        // Name and who made it.
        var head = new VisualElement();
        head.AddToClassList("megascan-preview-head");
        dialog.Add(head);
        var name = new Label(string.IsNullOrEmpty(f.title) ? e.title : f.title);
        name.AddToClassList("megascan-preview-title");
        head.Add(name);
        if (!string.IsNullOrEmpty(f.seller))
        {
            var seller = new Label("by " + f.seller);
            seller.AddToClassList("megascan-preview-seller");
            head.Add(seller);
        }

        var facts = new Label(FactsLine(f));
        facts.AddToClassList("megascan-preview-facts");
        dialog.Add(facts);
        if (!string.IsNullOrEmpty(f.license))
        {
            var lic = new Label("License: " + f.license + (f.nonCommercial ? "  -  NOT FOR COMMERCIAL USE" : ""));
            lic.AddToClassList("megascan-preview-facts");
            if (f.nonCommercial) lic.style.color = nonCommercialColor;
            dialog.Add(lic);
        }

        // The description: Markdown, cleaned on the way in. Fab's pages are often longer than
        // this dialog is, so it scrolls; a listing without English text says that, instead of a
        // blank box that looks broken.
        var descScroll = new ScrollView(ScrollViewMode.Vertical);
        descScroll.AddToClassList("megascan-preview-desc-scroll");
        descScroll.style.maxHeight = descriptionMaxHeight;
        dialog.Add(descScroll);
        descLabel = new Label("");
        descLabel.AddToClassList("megascan-preview-desc");
        descScroll.Add(descLabel);
        if (f.descriptionLoaded) SetDescription(f.description);
        else { descLabel.text = "Reading the description from " + SiteOf(f) + "..."; StartCoroutine(FetchDescription(f, mySerial)); }

        string howTextNow = string.IsNullOrEmpty(f.howTo) ? howTo : f.howTo;
        var ht = new Label(howTextNow);
        ht.AddToClassList("megascan-preview-howto");
        dialog.Add(ht);

        var disc = new Label(string.IsNullOrEmpty(f.disclaimer) ? disclaimer : f.disclaimer);
        disc.AddToClassList("megascan-preview-disclaimer");
        dialog.Add(disc);

        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        dialog.Add(buttons);

        var cancel = new Button();
        cancel.text = "Close";
        cancel.tooltip = "Back to the Library. Nothing is opened.";
        cancel.AddToClassList("modal-btn");
        cancel.clicked += Close;
        buttons.Add(cancel);

        var ok = new Button();
        ok.text = string.IsNullOrEmpty(f.getLabel) ? "Get this on Fab" : f.getLabel;
        ok.tooltip = "Opens this page on " + SiteOf(f) + " in your browser.\n" + f.listingUrl;
        ok.AddToClassList("modal-btn");
        ok.AddToClassList("btn-green");
        ok.AddToClassList("megascan-preview-get");
        ok.clicked += GetOnFab;
        buttons.Add(ok);

        root.Add(overlay);
        overlay.BringToFront();
        // Focus goes to the Get button, so the overlay's key handler receives Esc and Enter from
        // the start.
        ok.Focus();
        return true;
    }

    public void Close()
    {
        // Bumping the serial before anything else means any fetch still running sees a serial that
        // is no longer its own, so it stops writing into this dialog or a later one.
        serial++;
        if (overlay != null) { overlay.RemoveFromHierarchy(); overlay = null; }
        picture = null;
        pictureNote = null;
        descLabel = null;
        shown = null;
    }

    public void GetOnFab()
    {
        // The entry is taken before Close, because Close clears shown.
        var owner = shown;
        Close();
        if (owner != null && OnGetOnFab != null) OnGetOnFab(owner);
    }

    // Type, category, free and face count on one line, then the tag list: the things somebody
    // decides by before opening the page.
    public static string FactsLine(FabListing f)
    {
        var parts = new List<string>();
        parts.Add(f.TypeWord());
        if (!string.IsNullOrEmpty(f.category)) parts.Add(f.category);
        if (f.free) parts.Add("Free");
        // N0 groups thousands with the current culture's separator, for example 12,345 faces.
        if (f.faceCount > 0) parts.Add(f.faceCount.ToString("N0") + " faces");
        string line = string.Join("  |  ", parts.ToArray());
        if (f.tags.Count > 0)
        {
            // At most the first 8 tags are listed.
            int n = Mathf.Min(8, f.tags.Count);
            line += "\nTags: " + string.Join(", ", f.tags.GetRange(0, n).ToArray());
        }
        return line;
    }

    void SetDescription(string text)
    {
        if (descLabel == null) return;
        // The listing's own site, named when it has no description.
        string site = shown != null && shown.fab != null ? SiteOf(shown.fab) : "fab.com";
        descLabel.text = string.IsNullOrEmpty(text) ? site + " has no English description for this one." : text;
    }

    void SetPicture(Texture2D t)
    {
        if (picture == null || t == null) return;
        picture.style.backgroundImage = new StyleBackground(t);
        SetNote("");
    }

    void SetNote(string text)
    {
        if (pictureNote == null) return;
        pictureNote.text = text;
        pictureNote.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    bool Allowed()
    {
        return pbrCatalog == null || pbrCatalog.enabledByUser;
    }

    IEnumerator FetchPicture(string url, int mySerial, bool haveSmall)
    {
        lastPictureError = "";
        byte[] hit = disk != null ? disk.Read(url) : null;
        if (hit != null)
        {
            var t = ImageFileLoader.LoadFromBytes(hit, url);
            // A picture read from disk is stored in the memory cache even when the dialog has
            // moved on, so reopening finds it. Only the painting waits for a matching serial.
            if (t != null) { StoreBig(url, t); if (mySerial != serial) yield break; SetPicture(t); yield break; }
            // Bytes on disk that do not open as an image are forgotten, and the fetch goes on to
            // the network as if nothing was cached.
            disk.Forget(url);
        }
        // The setting is checked only after the disk cache, so a picture saved earlier still shows
        // with PBR switched off.
        if (!Allowed())
        {
            // The note only covers a missing picture. When the tile's small texture is already
            // showing, failures and loading messages stay off the picture.
            if (mySerial == serial && !haveSmall) SetNote("PBR Materials is switched off in Settings, so JalnoNor does not contact fab.com.");
            yield break;
        }
        if (mySerial == serial && !haveSmall) SetNote("Loading the picture...");
        using (var req = OnlineHttp.Get(url, timeoutSeconds))
        {
            yield return req.SendWebRequest();
            if (OnlineHttp.Failed(req))
            {
                lastPictureError = OnlineHttp.Describe(req, "fab.com");
                Debug.LogWarning("[MegascanPreview] picture: " + lastPictureError + " (" + url + ")");
                if (mySerial == serial && !haveSmall) SetNote(lastPictureError);
                yield break;
            }
            byte[] bytes = req.downloadHandler != null ? req.downloadHandler.data : null;
            var t = bytes != null && bytes.Length > 0 ? ImageFileLoader.LoadFromBytes(bytes, url) : null;
            if (t == null)
            {
                lastPictureError = "The picture arrived from fab.com but would not open.";
                if (mySerial == serial && !haveSmall) SetNote(lastPictureError);
                yield break;
            }
            pictureDownloads++;
            if (disk != null) disk.Write(url, bytes);
            StoreBig(url, t);
            if (mySerial == serial) SetPicture(t);
        }
    }

    IEnumerator FetchDescription(FabListing f, int mySerial)
    {
        lastDescriptionError = "";
        // A listing with no detail URL counts as loaded with an empty description, so it is not
        // asked for again, and it shows the "no English description" line.
        if (string.IsNullOrEmpty(f.detailUrl)) { f.descriptionLoaded = true; if (mySerial == serial) SetDescription(""); yield break; }
        // When the request is not allowed, or fails, descriptionLoaded stays false, so the next
        // Show tries again.
        if (!Allowed())
        {
            if (mySerial == serial && descLabel != null) descLabel.text = "PBR Materials is switched off in Settings, so JalnoNor does not contact fab.com. The Fab page has the full description.";
            yield break;
        }
        using (var req = OnlineHttp.Get(f.detailUrl, timeoutSeconds))
        {
            req.SetRequestHeader("Accept", "application/json");
            yield return req.SendWebRequest();
            if (OnlineHttp.Failed(req))
            {
                lastDescriptionError = OnlineHttp.Describe(req, "fab.com");
                Debug.LogWarning("[MegascanPreview] description: " + lastDescriptionError + " (" + f.detailUrl + ")");
                if (mySerial == serial && descLabel != null) descLabel.text = lastDescriptionError + " The Fab page has the full description.";
                yield break;
            }
            var body = JsonValue.Parse(req.downloadHandler != null ? req.downloadHandler.text : "");
            if (body == null || !body.IsObject)
            {
                lastDescriptionError = "fab.com answered, but not with the listing (its pages may have changed).";
                if (mySerial == serial && descLabel != null) descLabel.text = lastDescriptionError + " The Fab page has the full description.";
                yield break;
            }
            descriptionDownloads++;
            f.description = FabDescriptionText.Clean(body.Str("description"));
            f.descriptionLoaded = true;
            if (mySerial == serial) SetDescription(f.description);
        }
    }

    void StoreBig(string url, Texture2D t)
    {
        Texture2D old;
        // Replacing a URL's texture with another destroys the old one. Storing the same texture
        // again only moves it to the newest end.
        if (bigCache.TryGetValue(url, out old) && old != null && old != t) Destroy(old);
        bigCache[url] = t;
        // bigOrder runs from oldest to newest use. Removing the URL before adding it keeps each
        // URL in the list once.
        bigOrder.Remove(url);
        bigOrder.Add(url);
        // The cache may run at most this many entries over. If the oldest texture is the one on
        // screen, it goes back to the end of the order and the loop stops, so the cache can stay
        // one entry over maxBigCached until a later store. With maxBigCached at 0 or below, one
        // picture is still kept.
        while (bigOrder.Count > Mathf.Max(1, maxBigCached))
        {
            string oldest = bigOrder[0];
            bigOrder.RemoveAt(0);
            Texture2D dropping;
            if (bigCache.TryGetValue(oldest, out dropping) && dropping != null)
            {
                // Still on the screen? Then it stays.
                if (picture != null && picture.style.backgroundImage.value.texture == dropping) { bigOrder.Add(oldest); break; }
                Destroy(dropping);
            }
            bigCache.Remove(oldest);
        }
    }

    void OnDestroy()
    {
        Close();
        // Every texture still in the cache is destroyed here, including any one that is on screen.
        foreach (var kv in bigCache) if (kv.Value != null) Destroy(kv.Value);
        bigCache.Clear();
        bigOrder.Clear();
    }
}
