using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.Controllers;
using XDPaint.Tools.Image;
using XDPaint.Tools.Raycast;
using XDPaint.Tools.Raycast.Data;
using Debug = UnityEngine.Debug;

/// <summary>
/// Self-contained state for one Smart Delete solve. Everything a worker thread touches lives
/// here.
/// </summary>
public class SmartDeleteJob
{
   /// <summary>
   /// Stages run in numeric order; Solved, Failed and Done are the ones Finished counts as over.
   /// </summary>
   public const int StagePainting = 0;
   public const int StageWaitMask = 1;
   public const int StageWaitImage = 2;
   public const int StageSolving = 3;
   public const int StageSolved = 4;
   public const int StageFailed = 5;
   public const int StageDone = 6;

   public PaintManager pm;
   public int stage;

   public RenderTexture mask;                // the stroke's mask on the GPU
   public int texW, texH;

   public Mesh previewMesh;
   public Transform previewTransform;
   public int previewSubmesh;
   public int previewLayer;

   // The bounding box the solve is confined to, in texel coordinates.
   public int cropX, cropY, cropW, cropH;

   public bool[] hole;                       // the painted area, cropped
   public bool[] valid;                      // where sample patches may come from, cropped
   public int dabs;

   public SmartDeleteSolver solver;

   // The solve running off the main thread, while it runs.
   public Task<bool> task;

   /// <summary>
   /// A job is finished whether it succeeded, failed or was closed out.
   /// </summary>
   public bool Finished { get { return stage == StageSolved || stage == StageFailed || stage == StageDone; } }

   /// <summary>Record the reason and put the job in the failed stage.</summary>
   public void Fail(string why) { failure = why; stage = StageFailed; }

   public void Release()
   {
      // Flags the solver to stop rather than waiting for the task, so a running solve may still be
      // finishing after Release returns.
      if (solver != null) solver.cancel = true;
      for (int i = 0; i < targets.Count; i++) targets[i].Release();
      targets.Clear();
      // Release frees the GPU memory and Destroy removes the object; the reference is nulled so a
      // second Release is a no-op.
      if (mask != null) { mask.Release(); UnityEngine.Object.Destroy(mask); mask = null; }
      hole = null; valid = null;
   }

   public int positional = -1;
   public string failure = "";

   // Every object the stroke painted into, each with its own captured state.
   public List<SmartDeleteTarget> targets = new List<SmartDeleteTarget>();
}
