public class BlendMeshData { }
