using UnityEngine;
using UnityEngine.UIElements;

// Floating transport strip for an animated model: clip name + play/pause plus a scrub slider.
public class AnimationTransportPanel : MonoBehaviour
{
	public ModelAnimationController modelAnimation;
	public AnimationPoseLocker poseLocker;
	// Owns loading animation files; the panel only sends the user's choice. Optional - without it
	// the Load button is not created and the rest of the transport behaves as before.
	public AnimationFileLoader animationLoader;

	VisualElement window;
	VisualElement leftRail;           // thin grab strip on the window's left edge (drag handle)
	VisualElement body;
	Button closeButton;
	VisualElement contentRow;
	Label titleLabel;                  // drag-handle title: shows the active animation's name
	Button clipButton;                 // switch animation clip (several-clip files carry many)
	Button loadButton;                 // open a file picker and load an animation onto this model
	Button animButton;
	Button playButton;
	UnityEngine.UIElements.Slider scrubSlider;
	Label timeLabel;
	VisualElement dividerLeft;
	Button lockButton;
	VisualElement lockGlyph;
	VisualElement dividerRight;
	Button restButton;

	// Refresh cache: only relayout when availability/clips change.
	bool lastHasAnimation;
	bool lastAvailable;
	int lastClipCount;
	public float animButtonGap = 8f;
	float lastPlacedLeft = float.NaN;

	// Anim button placement cache
	public VisualElement cachedReadout;
	public VisualElement cachedRow;
	bool animButtonStyled;

	// Drag
	bool dragging;
	int dragPointerId = -1;
	VisualElement dragHandle;
	bool userMoved;
	bool wantInitialPlace = true;

	// Open/closed state, kept by SetVisible.
	bool windowOpen;

	public void Initialize(UIDocument doc, ModelAnimationController anim, AnimationPoseLocker locker, AnimationFileLoader loader)
	{
		modelAnimation = anim;
		poseLocker = locker;
		animationLoader = loader;
		if(animationLoader != null)
		{
			animationLoader.OnAnimationLoaded += HandleAnimationLoaded;
			animationLoader.OnAnimationError += HandleAnimationError;
		}
		if(doc == null || doc.rootVisualElement == null)
			return;
		VisualElement root = doc.rootVisualElement;
		// Mount on the viewport overlay if present, else the app container, else the document
		// root, so the strip is created in any layout.
		VisualElement host = root.Q<VisualElement>("viewport-overlay") ?? root.Q<VisualElement>("app") ?? root;
		BuildUI(host);
		// The strip starts closed; only the toolbar button or OpenWindow shows it.
		SetVisible(false);
		animButton = root.Q<Button>("anim-btn");
		if(animButton != null)
		{
			animButton.clicked += ToggleWindow;
			// Hidden until Update finds an animation or a rig plus loader; Update's change check
			// alone decides when it reappears.
			animButton.style.display = DisplayStyle.None;
		}
	}

	// The animation button is reparented into the row holding the memory readout (or the help
	// button), pinned right of the readout, or at a fixed offset when the readout is hidden.
	// Re-run each Update because the position depends on runtime layout (readout width).
	void PlaceAnimButton()
	{
		if(animButton == null || animButton.panel == null)
			return;
		// Re-query when a cached element has left the panel (panel == null). A detached row would
		// otherwise keep the button out of the visible tree.
		if(cachedRow == null || cachedRow.panel == null || (cachedReadout != null && cachedReadout.panel == null))
		{
			VisualElement tree = animButton.panel.visualTree;
			cachedReadout = tree.Q<VisualElement>("memory-readout");
			VisualElement helpAnchor = cachedReadout == null ? tree.Q<VisualElement>("help-button") : null;
			cachedRow = cachedReadout != null ? cachedReadout.parent : (helpAnchor != null ? helpAnchor.parent : null);
			if(cachedRow == null)
				return;
			// A new row means new parent metrics, so the inline styles are applied again.
			animButtonStyled = false;
		}
		if(animButton.parent != cachedRow)
		{
			cachedRow.Add(animButton);
			animButtonStyled = false;
		}
		if(!animButtonStyled)
		{
			IStyle s = animButton.style;
			// top:auto + bottom pins the button to the row's bottom edge.
			s.top = StyleKeyword.Auto;
			s.bottom = 16f;
			s.height = 36f;
			s.marginLeft = 0f;
			s.marginRight = 0f;
			s.marginTop = 0f;
			s.marginBottom = 0f;
			animButtonStyled = true;
			// Force the left assignment below to re-apply.
			lastPlacedLeft = float.NaN;
		}
		// Fallback offset, used when the readout is missing, hidden, or has not been laid out yet
		// (width 0).
		float left = 206f;
		if(cachedReadout != null && cachedReadout.resolvedStyle.display != DisplayStyle.None)
		{
			if(cachedReadout.layout.width > 0f)
				left = cachedReadout.layout.x + cachedReadout.layout.width + animButtonGap;
		}
		// Write style.left only on a change over half a pixel. Rewriting it every frame would
		// dirty layout each Update.
		if(float.IsNaN(lastPlacedLeft) || Mathf.Abs(lastPlacedLeft - left) > 0.5f)
		{
			animButton.style.left = left;
			lastPlacedLeft = left;
		}
	}

	void BuildUI(VisualElement root)
	{
		// Floating window: a left grab rail plus a body holding the transport row.
		window = new VisualElement();
		window.name = "animation-transport";
		window.AddToClassList("anim-transport");

		// Left grab rail: a drag source with no transport control in it, so grabbing it can
		// never press a button.
		leftRail = new VisualElement();
		leftRail.name = "animation-transport-rail";
		leftRail.AddToClassList("anim-transport-rail");
		RegisterDragHandle(leftRail);
		window.Add(leftRail);

		body = new VisualElement();
		body.name = "animation-transport-body";
		body.AddToClassList("anim-transport-body");
		window.Add(body);

		contentRow = new VisualElement();
		contentRow.name = "animation-transport-row";
		contentRow.AddToClassList("anim-transport-row");

		closeButton = new Button(OnCloseClicked) { text = "x" };
		closeButton.AddToClassList("mesh-close-btn");
		contentRow.Add(closeButton);

		titleLabel = new Label("Animation");
		titleLabel.AddToClassList("anim-transport-title");
		RegisterDragHandle(titleLabel);
		// Title doubles as a drag grip.
		contentRow.Add(titleLabel);

		// Anim: switch between the animations the loaded file carries.
		clipButton = new Button(OnClipClicked) { text = "Anim" };
		clipButton.AddToClassList("tbtn");
		clipButton.AddToClassList("tbtn-edged");
		clipButton.tooltip = "Switch animation";
		contentRow.Add(clipButton);

		// Load: open a file picker and put an animation onto the model.
		if(animationLoader != null)
		{
			loadButton = new Button(OnLoadClicked) { text = "Load..." };
			loadButton.AddToClassList("tbtn");
			loadButton.AddToClassList("tbtn-edged");
			loadButton.tooltip = "Load an animation file onto this model";
			contentRow.Add(loadButton);
		}

		// Fixed min width so the Play/Pause label change doesn't nudge the row.
		playButton = new Button(OnPlayClicked) { text = "Play" };
		StyleButton(playButton, 64f);
		contentRow.Add(playButton);

		scrubSlider = new UnityEngine.UIElements.Slider(0f, 1f, SliderDirection.Horizontal);
		scrubSlider.AddToClassList("anim-transport-scrub");
		scrubSlider.RegisterValueChangedCallback(OnScrub);
		contentRow.Add(scrubSlider);

		timeLabel = new Label("0.00 / 0.00");
		timeLabel.AddToClassList("anim-transport-time");
		contentRow.Add(timeLabel);

		dividerLeft = MakeDivider();
		contentRow.Add(dividerLeft);

		lockButton = new Button(OnLockClicked) { text = "" };
		StyleIconButton(lockButton);
		lockButton.tooltip = "Lock pose to paint";
		// The initial state is unlocked; the glyph gets explicit icon bounds.
		lockGlyph = new VisualElement();
		lockGlyph.AddToClassList("btn-glyph");
		lockGlyph.pickingMode = PickingMode.Ignore;
		lockGlyph.style.width = 15f;
		lockGlyph.style.height = 15f;
		lockButton.Add(lockGlyph);
		SetLockIcon(false);
		contentRow.Add(lockButton);

		dividerRight = MakeDivider();
		contentRow.Add(dividerRight);

		restButton = new Button(OnRestClicked) { text = "T" };
		StyleIconButton(restButton);
		restButton.style.unityTextAlign = TextAnchor.MiddleCenter;
		restButton.tooltip = "Reset to bind pose (T/A-pose)";
		contentRow.Add(restButton);

		body.Add(contentRow);

		// Initial placement once the window has a real size.
		window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
		root.Add(window);
	}

	// Hairline control divider: one class, no inline styles.
	VisualElement MakeDivider()
	{
		VisualElement divider = new VisualElement();
		divider.AddToClassList("anim-transport-divider");
		divider.pickingMode = PickingMode.Ignore;
		return divider;
	}

	// Baseline sizing for every row button.
	void StyleButton(Button b, float minWidth)
	{
		b.AddToClassList("tbtn");
		b.style.minWidth = minWidth;
	}

	// Square icon button, content centered.
	void StyleIconButton(Button b)
	{
		b.AddToClassList("tbtn");
		b.AddToClassList("tbtn-edged");
		b.style.width = 36f;
		b.style.minWidth = 36f;
		b.style.height = 34f;
		b.style.paddingLeft = 0f;
		b.style.paddingRight = 0f;
		b.style.alignItems = Align.Center;
		b.style.justifyContent = Justify.Center;
	}

	void RegisterDragHandle(VisualElement e)
	{
		e.RegisterCallback<PointerDownEvent>(OnDragDown);
		e.RegisterCallback<PointerMoveEvent>(OnDragMove);
		e.RegisterCallback<PointerUpEvent>(OnDragUp);
	}

	void OnClipClicked()
	{
		if(modelAnimation == null || modelAnimation.ClipCount() <= 1)
			return;
		// Wraps to the first clip, e.g. index 2 of 3 clips gives (2+1)%3 = 0.
		int next = (modelAnimation.currentClipIndex + 1) % modelAnimation.ClipCount();
		// Unlock before switching so the lock does not keep a pose from the previous clip.
		ReleaseLockIfHeld();
		modelAnimation.SelectClip(next);
		RefreshClipLabel();
	}

	void OnLoadClicked()
	{
		if(animationLoader == null)
			return;
		// Release the lock before the dialog, since a load replaces what the locked pose came
		// from.
		ReleaseLockIfHeld();
		animationLoader.OpenFileDialog();
	}

	// These refresh even when the window is closed.
	void HandleAnimationLoaded(AnimationLoadReport report)
	{
		// Loading can change clip count, name and duration; the slider goes back to the start.
		RefreshClipLabel();
		RefreshPlayLabel();
		RefreshTimeLabel();
		if(scrubSlider != null)
			scrubSlider.SetValueWithoutNotify(0f);
	}

	void HandleAnimationError(string message)
	{
		// A failed load can leave playback state changed, so only the Play state is refreshed.
		RefreshPlayLabel();
	}

	void OnDestroy()
	{
		if(animationLoader != null)
		{
			// Unsubscribe so the loader does not call into a destroyed panel.
			animationLoader.OnAnimationLoaded -= HandleAnimationLoaded;
			animationLoader.OnAnimationError -= HandleAnimationError;
		}
	}

	void OnPlayClicked()
	{
		if(modelAnimation == null)
			return;
		// Block playback while a pose is locked. Unlock first to resume motion.
		if(poseLocker != null && poseLocker.isLocked)
			return;
		modelAnimation.TogglePlay();
		RefreshPlayLabel();
	}

	void OnLockClicked()
	{
		if(poseLocker == null || modelAnimation == null)
			return;
		if(poseLocker.isLocked)
			poseLocker.Unlock();
		else
		{
			// Pause first so the captured pose is not taken from a model still advancing.
			modelAnimation.Pause();
			poseLocker.LockCurrentPose();
		}
		RefreshLockState();
		// Play's enabled state depends on lock.
		RefreshPlayLabel();
	}

	void OnRestClicked()
	{
		if(modelAnimation == null)
			return;
		ReleaseLockIfHeld();
		modelAnimation.StopAndRest();
		RefreshPlayLabel();
		RefreshTimeLabel();
		if(scrubSlider != null)
			scrubSlider.SetValueWithoutNotify(0f);
	}

	void OnScrub(ChangeEvent<float> evt)
	{
		if(modelAnimation == null)
			return;
		ReleaseLockIfHeld();
		// Scrubbing always pauses; the slider position is the time the user chose.
		modelAnimation.Pause();
		modelAnimation.SetNormalizedTime(evt.newValue);
		RefreshPlayLabel();
		RefreshTimeLabel();
	}

	// A scrub or rest while a pose is locked would leave the lock serving a stale pose.
	// An explicit user action unlocks the pose so the transport does what its buttons say.
	void ReleaseLockIfHeld()
	{
		if(poseLocker != null && poseLocker.isLocked)
		{
			poseLocker.Unlock();
			// Keep the icon and tooltip in step with the lock released here.
			RefreshLockState();
		}
	}

	void Update()
	{
		PlaceAnimButton();
		if(modelAnimation == null)
		{
			if(animButton != null)
				animButton.style.display = DisplayStyle.None;
			return;
		}
		// A rigged model without animation can still take one through the loader.
		bool hasAnim = modelAnimation.hasAnimation;
		bool available = hasAnim || (modelAnimation.hasRig && animationLoader != null);
		// Relayout and label refresh run only when availability, animation presence or clip count
		// changes, not every frame.
		if(hasAnim != lastHasAnimation || available != lastAvailable || modelAnimation.ClipCount() != lastClipCount)
		{
			lastHasAnimation = hasAnim;
			lastAvailable = available;
			lastClipCount = modelAnimation.ClipCount();
			if(animButton != null)
				animButton.style.display = available ? DisplayStyle.Flex : DisplayStyle.None;
			if(!available)
				SetVisible(false);
			RefreshClipLabel();
			RefreshPlayLabel();
			RefreshLockState();
		}
		// Without an animation there is no time to show, so the slider and time label keep their
		// last values.
		if(!hasAnim)
			return;
		if(scrubSlider != null)
			scrubSlider.SetValueWithoutNotify(modelAnimation.NormalizedTime());
		RefreshTimeLabel();
		// While playing, the label is refreshed each frame so Pause/Play follows state changes not
		// made through this panel.
		if(modelAnimation.isPlaying)
			RefreshPlayLabel();
	}

	void SetVisible(bool visible)
	{
		windowOpen = visible;
		if(window != null)
			window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
	}

	// Centered horizontally, hanging 16px above the bottom, while an initial placement is
	// pending and the user hasn't dragged the window.
	void OnWindowGeometryChanged(GeometryChangedEvent evt)
	{
		if(userMoved || !wantInitialPlace || window == null)
			return;
		VisualElement parent = window.parent;
		if(parent == null)
			return;
		float w = window.layout.width;
		float h = window.layout.height;
		float pw = parent.contentRect.width;
		float ph = parent.contentRect.height;
		// Before the first layout, sizes are NaN or near zero. Skipping keeps wantInitialPlace set
		// so a later geometry event places the window.
		if(float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || pw <= 1f || ph <= 1f)
			return;
		// Centre horizontally and sit 16px above the bottom. For example, parent 800x600 and
		// window 500x40 give left 150, top 544. Max(0) keeps an oversized window at the edge.
		window.style.left = Mathf.Max(0f, (pw - w) * 0.5f);
		window.style.top = Mathf.Max(0f, ph - h - 16f);
		wantInitialPlace = false;
	}

	public void ToggleWindow()
	{
		if(windowOpen)
		{
			SetVisible(false);
			return;
		}
		OpenWindow();
	}

	public void OpenWindow()
	{
		// Each open re-arms the initial placement, so a reopened strip returns to the default spot
		// even after a drag.
		wantInitialPlace = true;
		userMoved = false;
		SetVisible(true);
	}

	void OnCloseClicked()
	{
		SetVisible(false);
	}

	// Padlock icon from Resources; text fallback when the icon is missing.
	void SetLockIcon(bool locked)
	{
		if(lockGlyph == null)
			return;
		// Loaded on every state change; the button text takes over when the texture is absent.
		Texture2D icon = Resources.Load<Texture2D>(locked ? "Icons/lock" : "Icons/lock-open");
		if(icon != null)
		{
			lockGlyph.style.backgroundImage = new StyleBackground(icon);
			lockGlyph.style.display = DisplayStyle.Flex;
			if(lockButton != null)
				lockButton.text = string.Empty;
		}
		else
		{
			lockGlyph.style.display = DisplayStyle.None;
			if(lockButton != null)
				lockButton.text = locked ? "Unlock" : "Lock";
		}
	}

	// Title shows the current clip name (truncated, full name in the tooltip); the Anim button
	// shows index/count.
	void RefreshClipLabel()
	{
		if(modelAnimation == null)
			return;
		int clipCount = modelAnimation.ClipCount();
		// Zero or fewer clips shows the "none loaded" state and disables switching.
		if(clipCount <= 0)
		{
			if(titleLabel != null)
			{
				titleLabel.text = "Animation: none loaded";
				titleLabel.tooltip = "This model has no animation. Use Load... to add one.";
			}
			if(clipButton != null)
			{
				clipButton.text = "Anim";
				clipButton.tooltip = string.Empty;
				clipButton.SetEnabled(false);
			}
			return;
		}
		string name = modelAnimation.ClipName(modelAnimation.currentClipIndex);
		// The title is capped at 32 characters; the tooltip below keeps the full name.
		if(name != null && name.Length > 32)
			name = name.Substring(0, 32);
		if(titleLabel != null)
		{
			titleLabel.text = "Animation: " + name;
			titleLabel.tooltip = modelAnimation.ClipName(modelAnimation.currentClipIndex);
		}
		if(clipButton != null)
		{
			clipButton.text = "Anim " + (modelAnimation.currentClipIndex + 1) + "/" + clipCount;
			// With a single clip there is nothing to switch, so the tooltip shows the clip name
			// instead.
			clipButton.tooltip = clipCount > 1 ? "Switch animation" : name;
			clipButton.SetEnabled(clipCount > 1);
		}
	}

	void RefreshPlayLabel()
	{
		if(playButton == null || modelAnimation == null)
			return;
		playButton.text = modelAnimation.isPlaying ? "Pause" : "Play";
		// Locked pins the model to the lock-time pose; grey out Play, Rest, Anim, Load and scrub
		// while locked so the only actionable control is Unlock.
		bool locked = poseLocker != null && poseLocker.isLocked;
		// Play and scrub need at least one clip and no held lock.
		bool playable = !locked && modelAnimation.ClipCount() > 0;
		playButton.SetEnabled(playable);
		if(scrubSlider != null)
			scrubSlider.SetEnabled(playable);
		// Rest stays usable without clips when the model has a rig.
		if(restButton != null)
			restButton.SetEnabled(!locked && (modelAnimation.ClipCount() > 0 || modelAnimation.hasRig));
		if(clipButton != null)
			clipButton.SetEnabled(playable && modelAnimation.ClipCount() > 1);
		// Loading while locked would replace the pinned pose; disabled until unlocked.
		if(loadButton != null)
			loadButton.SetEnabled(!locked && animationLoader != null && animationLoader.CanLoad());
	}

	void RefreshTimeLabel()
	{
		if(timeLabel == null || modelAnimation == null)
			return;
		// Seconds with two decimals, e.g. "1.25 / 3.00".
		timeLabel.text = modelAnimation.time.ToString("0.00") + " / " + modelAnimation.Duration().ToString("0.00");
	}

	void RefreshLockState()
	{
		if(lockButton == null)
			return;
		bool locked = poseLocker != null && poseLocker.isLocked;
		SetLockIcon(locked);
		lockButton.tooltip = locked ? "Unlock pose" : "Lock pose to paint";
		// The accent class marks the locked state alongside the icon.
		if(locked)
			lockButton.AddToClassList("tbtn-accent");
		else
			lockButton.RemoveFromClassList("tbtn-accent");
	}

	void OnDragDown(PointerDownEvent evt)
	{
		// A press that lands on a Button inside a handle stays a click, not a drag.
		if(evt.target is Button)
			return;
		VisualElement ve = evt.currentTarget as VisualElement;
		if(ve == null)
			return;
		dragging = true;
		dragPointerId = evt.pointerId;
		dragHandle = ve;
		// Capture keeps move and up events coming to the handle when the pointer leaves it
		// mid-drag.
		ve.CapturePointer(evt.pointerId);
		evt.StopPropagation();
	}

	void OnDragMove(PointerMoveEvent evt)
	{
		// Only the pointer that started the drag moves the window; other pointers are ignored.
		if(!dragging || evt.pointerId != dragPointerId)
			return;
		Vector2 d = (Vector2)evt.deltaPosition;
		MoveWindowBy(d.x, d.y);
		evt.StopPropagation();
	}

	void OnDragUp(PointerUpEvent evt)
	{
		if(!dragging || evt.pointerId != dragPointerId)
			return;
		dragging = false;
		dragPointerId = -1;
		// Release only if still captured, since capture can be lost before the up event.
		if(dragHandle != null && dragHandle.HasPointerCapture(evt.pointerId))
			dragHandle.ReleasePointer(evt.pointerId);
		dragHandle = null;
		evt.StopPropagation();
	}

	// Sets left/top based on the delta, clamped to the parent's content area.
	void MoveWindowBy(float dx, float dy)
	{
		if(window == null)
			return;
		// Any drag cancels the pending initial placement in OnWindowGeometryChanged.
		userMoved = true;
		float left = window.resolvedStyle.left;
		float top = window.resolvedStyle.top;
		// resolvedStyle can be NaN before layout resolves; the laid-out position is the fallback.
		if(float.IsNaN(left)) left = window.layout.x;
		if(float.IsNaN(top)) top = window.layout.y;
		left += dx;
		top += dy;
		VisualElement parent = window.parent;
		if(parent != null)
		{
			// Max(0) handles a window larger than its parent: the range collapses and the window
			// sticks to 0.
			float maxX = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
			float maxY = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
			left = Mathf.Clamp(left, 0f, maxX);
			top = Mathf.Clamp(top, 0f, maxY);
		}
		window.style.left = left;
		window.style.top = top;
	}
}
