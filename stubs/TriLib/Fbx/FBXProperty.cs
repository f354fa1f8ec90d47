// Stand-in for TriLibCore.Fbx.FBXProperty (TriLib FBX reader, not available here).
namespace TriLibCore.Fbx
{
    /// <summary>
    /// Where one node value sits in the file: for binary files the offset of its type code, for
    /// ASCII files the offset and byte length of its text (inside the quotes when quoted).
    /// </summary>
    public struct FBXProperty
    {
        public long Position;
        public int StringCharLength;

        public FBXProperty(long position, int stringCharLength)
        {
            Position = position;
            StringCharLength = stringCharLength;
        }

        /// <summary>
        /// Binary only: leaves the processor's file reader at the first data byte. Length is the byte
        /// count of S and R values and the element count of arrays.
        /// </summary>
        public void GetPropertyData(FBXProperties properties, out char type, out int byteSize, out bool compressed, out int length, out int arrayLength)
        {
            var reader = properties.Processor.FBXBinaryReader;
            reader.BaseStream.Position = Position;
            type = (char)reader.ReadByte();
            compressed = false;
            arrayLength = 0;
            switch (type)
            {
                case 'C':
                case 'B':
                    byteSize = length = 1;
                    break;
                case 'Y':
                    byteSize = length = 2;
                    break;
                case 'I':
                case 'F':
                    byteSize = length = 4;
                    break;
                case 'L':
                case 'D':
                    byteSize = length = 8;
                    break;
                case 'S':
                case 'R':
                    byteSize = length = reader.ReadInt32();
                    break;
                default:
                    arrayLength = length = reader.ReadInt32();
                    compressed = reader.ReadInt32() == 1;
                    reader.ReadInt32();
                    byteSize = ElementSize(type);
                    break;
            }
        }

        public static int ElementSize(char arrayType)
        {
            switch (arrayType)
            {
                case 'b':
                case 'c':
                    return 1;
                case 'y':
                    return 2;
                case 'i':
                case 'f':
                    return 4;
                default:
                    return 8;
            }
        }
    }
}
