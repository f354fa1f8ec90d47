/*
 * Asset describing a frame sequence of Gaussian splat data and how to load it. It holds either a
 * list of imported splat assets or a list of file paths, chosen by the loading mode. It also holds
 * the playback rate that the timeline behaviour uses to map time to frames.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(
	fileName = "GaussianSplatSequence",
	menuName = "Gaussian Splatting/Sequence",
	order = 1)]
public class GaussianSplatSequence : ScriptableObject
{
	public enum LoadingMode
	{
		InProjectAssets, // Specifically targets imported .asset files inside the project
		OriginalSource,  // Targets .ply or .spz to convert on-the-fly
		ExternalAssets   // Targets external compiled asset layers (_pos.bytes, _oth.bytes, _col.bytes, _shs.bytes, _chk.bytes)
	}

	[Tooltip("Type of loading behavior: In-Project Assets, Original Source (on-the-fly PLY/SPZ), or External Assets (_pos, _col, _oth, _shs, _chk).")]
	public LoadingMode loadingMode;

	[Tooltip("Folder containing files: 'Assets/...' for InProjectAssets, or an external/in-project directory path for OriginalSource / ExternalAssets.")]
	public string folder;

	/// <summary>
	/// Counts only the list that the current mode reads, so filling the other list has no effect on
	/// the frame count.
	/// </summary>
	public int frameCount 
	{
		get 
		{
			if (loadingMode == LoadingMode.InProjectAssets)
				return frames != null ? frames.Count : 0;
			
			return filePaths != null ? filePaths.Count : 0;
		}
	}
	
	public float frameRate = 30.0f;
	
	[Tooltip("List of pre-imported GaussianSplatAsset references (used when LoadingMode is InProjectAssets).")]
	public List<GaussianSplattingTorsavan.Runtime.GaussianSplatAsset> frames = new();
	
	[Tooltip("List of file paths (used when LoadingMode is OriginalSource or ExternalAssets).")]
	public List<string> filePaths = new();
}
