public static class BlendMeshBuilder { }
