/*
 * Timeline behaviour that swaps the bound Gaussian splat renderer's asset as playback moves
 * through a sequence. Each frame it turns the playable's time into a frame index. Only when that
 * index changes does it fetch an imported asset or build one from a file, then assign it and
 * toggle the renderer. Assets it builds itself are held in one field and destroyed when replaced
 * or when the playable is created or destroyed.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using GaussianSplattingTorsavan.Runtime.Utils;

[Serializable]
public class GaussianSplatSequenceBehaviour : PlayableBehaviour
{
	public GaussianSplatSequence sequence;
	
	public bool dropFrames;
	public float timelineFps;
	public float clipIn;
	public float speedMultiplier;

	private GaussianSplattingTorsavan.Runtime.GaussianSplatRenderer renderer;
	/// <summary>
	/// -1 never matches a clamped index, so the first processed frame always loads.
	/// </summary>
	private int prevFrame = -1;

	private GaussianSplattingTorsavan.Runtime.GaussianSplatAsset runtimeCreatedAsset;

	public override void OnPlayableCreate(Playable playable)
	{
		prevFrame = -1;
		CleanupRuntimeAsset();
	}

	public override void OnPlayableDestroy(Playable playable)
	{
		CleanupRuntimeAsset();
	}

	private void CleanupRuntimeAsset()
	{
		if (runtimeCreatedAsset != null)
		{
			UnityEngine.Object.DestroyImmediate(runtimeCreatedAsset);
			runtimeCreatedAsset = null;
		}
	}
	
	public override void ProcessFrame(Playable playable, FrameData info, object playerData)
	{
		renderer = playerData as GaussianSplattingTorsavan.Runtime.GaussianSplatRenderer;

		if (renderer == null || sequence == null || sequence.frameCount <= 0)
			return;
			
		// A speed of 2 with a clip-in of 1 turns local time 0.5 into 2 seconds.
		double time = playable.GetTime() * speedMultiplier + clipIn;
		
		int curFrame;
		// Frame drop quantizes to timeline frames first: with a 24 fps timeline and a 30 fps
		// sequence, time 0.54 gives floor(12.96) = 12, which times 1.25 is frame 15, where the
		// plain path gives floor(16.2) = 16.
		if (dropFrames && timelineFps > 0)
			curFrame = Mathf.RoundToInt(Mathf.FloorToInt((float)time * timelineFps) * (sequence.frameRate / timelineFps));
		else
			curFrame = Mathf.FloorToInt((float)time * sequence.frameRate);

		curFrame = Mathf.Clamp(curFrame, 0, sequence.frameCount - 1);

		if (curFrame != prevFrame)
		{
			GaussianSplattingTorsavan.Runtime.GaussianSplatAsset targetAsset = null;

			if (sequence.loadingMode == GaussianSplatSequence.LoadingMode.InProjectAssets)
			{
				if (sequence.frames != null && curFrame < sequence.frames.Count)
				{
					targetAsset = sequence.frames[curFrame];
				}
			}
			else if (sequence.loadingMode == GaussianSplatSequence.LoadingMode.OriginalSource)
			{
				if (sequence.filePaths != null && curFrame < sequence.filePaths.Count)
				{
					string path = sequence.filePaths[curFrame];
					// The previously built asset is destroyed before a new one replaces it in the
					// field.
					CleanupRuntimeAsset();
					
					// Convert PLY/SPZ to GaussianSplatAsset at runtime playback
					runtimeCreatedAsset = GaussianDataConverter.ConvertFileToAsset(
						path,
						GaussianSplattingTorsavan.Runtime.GaussianSplatAsset.VectorFormat.Norm11,
						GaussianSplattingTorsavan.Runtime.GaussianSplatAsset.VectorFormat.Norm11,
						GaussianSplattingTorsavan.Runtime.GaussianSplatAsset.ColorFormat.Norm8x4,
						GaussianSplattingTorsavan.Runtime.GaussianSplatAsset.SHFormat.Norm6
					);
					targetAsset = runtimeCreatedAsset;
				}
			}
			else if (sequence.loadingMode == GaussianSplatSequence.LoadingMode.ExternalAssets)
			{
				if (sequence.filePaths != null && curFrame < sequence.filePaths.Count)
				{
					string externalPath = sequence.filePaths[curFrame];
					CleanupRuntimeAsset();
					
					// Load the compiled components from disk directly to runtime
					runtimeCreatedAsset = GaussianDataConverter.LoadExternalAssetFiles(externalPath);
					targetAsset = runtimeCreatedAsset;
				}
			}

			if (targetAsset != null)
			{
				renderer.m_Asset = targetAsset; 
				
				// Toggle the renderer so it rebuilds its data for the new asset
				renderer.enabled = false;
				renderer.enabled = true;
				
				// Recorded only on success, so a frame that failed to load is retried on the next
				// call.
				prevFrame = curFrame;
			}
			else
			{
				Debug.LogWarning("[GaussianSplatSequence] Failed to load frame: " + curFrame + " (Mode: " + sequence.loadingMode + ")");
			}
		}
	}
}
