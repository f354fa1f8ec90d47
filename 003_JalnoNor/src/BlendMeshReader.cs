public static class BlendMeshReader { }
