public class BlendDocument { }
