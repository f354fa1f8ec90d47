public class BlendObjectData { }
