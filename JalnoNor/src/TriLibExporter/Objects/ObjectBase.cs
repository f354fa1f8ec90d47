/*
 * Registers each named object under a unique name in the context's ObjectsByName; a null name
 * leaves Name null and unregistered.
 */
namespace TriLibExporter.Objects
{
    public abstract class ObjectBase
    {
        protected ObjectBase(AssetWriterContext assetWriterContext, string name)
        {
            if (name == null)
            {
                return;
            }
            var originalName = name;
            var i = 1;
            // Appends a counter until the name is free: if "Cube" exists, the next object is
            // "Cube_1", then "Cube_2".
            while (assetWriterContext.ObjectsByName.ContainsKey(name))
            {
                name = $"{originalName}_{i++}";
            }
            Name = name;
            assetWriterContext.ObjectsByName.Add(name, this);
        }

        public string Name;
    }
}
