public class BlendWriteBackPart { }
