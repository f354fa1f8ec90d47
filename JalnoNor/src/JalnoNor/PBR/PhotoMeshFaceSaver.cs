/*
 * Exports the current photo mesh as an OBJ file with a material file and, when a picture is
 * available, a texture beside it. SaveFace first checks that a mesh exists. It then builds a
 * separate face mesh at the builder's effective depth scale and asks the user for a path. It
 * prepares the picture: the layered composite if there is one, otherwise a copy of the source
 * photo. WriteFace writes the material first, then the OBJ that refers to it, then the texture,
 * and stops at the first failure. The temporary face mesh and picture are destroyed once writing
 * ends, whatever the outcome.
 */
using System;
using System.IO;
using UnityEngine;

namespace JalnoNor.PBR
{
    public class PhotoMeshFaceSaver : MonoBehaviour
    {
        public PhotoMeshBuilder meshBuilder;
        public LayeredTextureExporter layeredExporter;
        public PhotoMeshWindowController photoMeshWindow;
        public StatusBarController statusBar;

        /// <summary>
        /// Raised only at the very end of WriteFace, after the material, mesh and any texture have
        /// all been written.
        /// </summary>
        public event Action OnFaceSaved;

        public bool CanSaveFace()
        {
            // A builder that reports HasMesh but returns a null last mesh still counts as unable
            // to save.
            return meshBuilder != null && meshBuilder.HasMesh() && meshBuilder.GetLastMesh() != null;
        }

        public void SaveFace()
        {
            if (!CanSaveFace())
            {
                Report("Generate a photo mesh first.", true);
                return;
            }

            Mesh front = meshBuilder.GetLastMesh();
            float depthScale = meshBuilder.GetEffectiveDepthScale();
            Mesh face = PhotoMeshFaceGeometry.Build(front, depthScale);
            if (face == null)
            {
                Report("JalnoNor could not read that mesh to save it. Generate it again and retry.", true);
                return;
            }

            string defaultName = DefaultName();
            // A null path is treated as the user cancelling the dialog.
            string path = FileSaver.Ask("Save Face - Save Photo Mesh Face", "", defaultName, "obj");
            if (path == null)
            {
                // The face mesh was created above and nothing else holds it yet, so it is
                // destroyed before returning.
                Destroy(face);
                Report("Save Face canceled (no file chosen).", false);
                return;
            }

            // The extension check ignores case, so "head.OBJ" is kept as it is and "head" becomes
            // "head.obj".
            if (!path.EndsWith(".obj", StringComparison.OrdinalIgnoreCase)) path += ".obj";

            // The picture is built only after a path is chosen. The finally block destroys it and
            // the face mesh whether WriteFace returns early or throws.
            Texture2D image = BuildImage();
            try { WriteFace(face, path, image); }
            finally
            {
                if (image != null) Destroy(image);
                Destroy(face);
            }
        }

        private void WriteFace(Mesh face, string objPath, Texture2D image)
        {
            string objName = Path.GetFileNameWithoutExtension(objPath);
            // With no picture, the material's texture size falls back to the builder's paint
            // resolution.
            int texSize = image != null ? image.width : meshBuilder.paintResolution;

            // The material goes first because its out names, mtlName and textureName, are what the
            // OBJ below refers to.
            if (!ObjMaterialWriter.WriteBlankMaterial(objPath, objName, texSize, out string mtlName, out string textureName))
            {
                Report("JalnoNor could not write the material beside that file. Check the folder is writable and try again.", true);
                return;
            }

            if (!ProjectMeshIO.WriteSubmeshObj(face, 0, Matrix4x4.identity, objPath, mtlName, textureName, true, null))
            {
                Report("JalnoNor could not write that mesh to " + Path.GetFileName(objPath) + ".", true);
                return;
            }

            // If this fails, the OBJ and material are already on disk. The user is told the model
            // is white, and OnFaceSaved is not raised.
            if (image != null && !ObjMaterialWriter.WriteAlbedoTexture(objPath, image))
            {
                Report("Face saved to " + Path.GetFileName(objPath) + ", but the picture could not be written beside it - the model is white.", true);
                return;
            }

            // The triangle count is the index count of submesh 0 divided by three.
            Debug.Log("[PhotoMeshFace] Saved " + face.vertexCount + " vertices, " + (face.GetIndexCount(0) / 3) + " triangles to " + objPath);
            Report("Face saved to " + Path.GetFileName(objPath) + ".", false);
            FileSaver.DeliverFolder(objPath);

            if (OnFaceSaved != null) OnFaceSaved();
        }

        private Texture2D BuildImage()
        {
            if (layeredExporter != null)
            {
                // Prefers the composite for submesh 0. A null result falls through to the source
                // photo.
                Texture2D composite = layeredExporter.GetSubmeshComposite(0, false);
                if (composite != null) return composite;
            }

            Texture2D copy = CopyPhoto(meshBuilder.sourcePhoto);
            if (copy == null)
            {
                // Null is still returned, so the save goes on untextured and WriteFace sizes the
                // material from the paint resolution.
                Report("Saving the face with no picture on it - the photo could not be read.", true);
            }
            return copy;
        }

        /// <summary>
        /// Makes an RGBA32 copy with no mipmaps. Any exception while reading or writing pixels is
        /// logged and turns into a null result.
        /// </summary>
        private Texture2D CopyPhoto(Texture2D src)
        {
            if (src == null) return null;

            try
            {
                Texture2D copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false)
                {
                    name = src.name
                };
                copy.wrapMode = TextureWrapMode.Clamp;
                copy.filterMode = FilterMode.Bilinear;
                copy.SetPixels32(src.GetPixels32());
                copy.Apply(false);
                return copy;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[PhotoMeshFace] Could not copy the source photo: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// For example, a loaded photo "shots/portrait.jpg" gives "portrait_face". With no window
        /// or no loaded path, the name is "PhotoMeshFace".
        /// </summary>
        private string DefaultName()
        {
            string photoPath = photoMeshWindow != null ? photoMeshWindow.GetLoadedPhotoPath() : null;
            if (!string.IsNullOrEmpty(photoPath))
            {
                string photoBase = Path.GetFileNameWithoutExtension(photoPath);
                if (!string.IsNullOrEmpty(photoBase)) return photoBase + "_face";
            }
            return "PhotoMeshFace";
        }

        /// <summary>
        /// Errors are logged as warnings. Every message also goes to the status bar when one is
        /// assigned.
        /// </summary>
        private void Report(string message, bool isError)
        {
            if (isError) Debug.LogWarning("[PhotoMeshFace] " + message);
            else Debug.Log("[PhotoMeshFace] " + message);

            if (statusBar != null) statusBar.SetStatus(message);
        }
    }
}
