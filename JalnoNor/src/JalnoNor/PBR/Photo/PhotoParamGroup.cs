// One section of the photo parameter schema, shown as one collapsible group.

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// section is the PhotoParams field the rows live in. expensiveOnChange marks groups whose
    /// change costs a depth-model run, so their controls wait for an explicit button.
    /// </summary>
    public class PhotoParamGroup
    {
        public string section;
        public string title;
        public string blurb;
        public bool expensiveOnChange;
        public bool openByDefault;
        public PhotoParamRow[] rows;
    }
}
