public class BlendPreviewWindow { }
