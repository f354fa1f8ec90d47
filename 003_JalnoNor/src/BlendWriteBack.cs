public static class BlendWriteBack { }
