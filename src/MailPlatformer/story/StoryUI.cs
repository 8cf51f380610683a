using Godot;
using GodotInk;
using System;
using System.Collections.Generic;

namespace MailPlatformer.story;

public partial class StoryUI : Control
{
    private const bool DEBUG = false;

    private PackedScene _textScene;
    private PackedScene _choiceScene;
    private PackedScene _separator;
    private Control _bottomSpacer;
    private ScrollContainer _scrollContainer;
    private MarginContainer _content;
    private Control _storyContainer;
    private VBoxContainer _vboxContainer;
    private Control _backstop;
    private ShaderMaterial _backstopBlurMaterial;
    private float _margin;
    private Tween _currentTween;
    private StoryText _currentStoryText;
    private bool _storyIsLoaded;
    private string _deferredKnot;
    private bool _randomizeNextChoices;
    private bool _shown;
    
    private List<StoryChoice> _currentChoices = [];

    private static readonly Random Rng = new();

    public InkStory Story { get; private set; }

    public event Action OnStoryLoaded;         // signals that the story is loaded
    public event Action OnStoryTweenBegin;     // signals that the tween is beginning
    public event Action OnStoryTweenComplete;  // signals that the tween has completed
    public event Action<InkStory> OnStoryComplete; // signals that the story has completed
    
    public void Initialize()
    {
        Story = GD.Load<InkStory>("res://ink/story.ink");
        _textScene = GD.Load<PackedScene>("res://scenes/story/StoryText.tscn");
        _choiceScene = GD.Load<PackedScene>("res://scenes/story/StoryChoice.tscn");
        _separator = GD.Load<PackedScene>("res://scenes/story/StorySeparator.tscn");

        _backstop = GetNode<Control>("%Backstop");
        _storyContainer = GetNode<Control>("%StoryContainer");
        _bottomSpacer = GetNode<Control>("%BottomSpacer");
        _scrollContainer = GetNode<ScrollContainer>("%ScrollContainer");
        _content = GetNode<MarginContainer>("%ContentContainer");
        _vboxContainer = GetNode<VBoxContainer>("%VBoxContainer");
        _backstopBlurMaterial = (ShaderMaterial)_backstop.Material;
        
        // We don't want to clip contents, as the scroll container overdraws and cuts off the backstop blur
        ClipContents = false;

        MouseFilter = MouseFilterEnum.Pass;

        // Top and bottom theme margins plus 10 extra pixels, subtracted when sizing the bottom
        // spacer.
        _margin = _content.GetThemeConstant("margin_top") + _content.GetThemeConstant("margin_bottom") + 10;

        // delete any children that aren't the spacer
        foreach (Node child in _vboxContainer.GetChildren())
        {
            if (child != _bottomSpacer)
                child.QueueFree();
        }

        // After the clean-up, so a deferred knot's passage is kept.
        StoryLoaded(true);
    }

    public void LoadStory(string knot)
    {
        // Until the story is loaded, only the most recent knot is kept and run later by
        // StoryLoaded.
        if (!_storyIsLoaded) // defer if story isn't loaded yet
        {
            _deferredKnot = knot;
            return;
        }

        LoadStoryInternal(knot);
    }

    private void StoryLoaded(bool successfully)
    {
        _storyIsLoaded = successfully;
        
        if (!successfully)
            GD.Print("Story was not loaded successfully!");
        else
            GD.Print("Story loaded successfully!");
        
        // The external function must be bound before the story runs any ink that calls
        // shuffle_next_choices.
        Story.BindExternalFunction("shuffle_next_choices", new Action(RandomizeNextChoices));
        
        _storyIsLoaded = true;
        OnStoryLoaded?.Invoke();

        // if LoadStory called deferred, run LoadStoryInternal with it
        if (_deferredKnot != null)
            LoadStoryInternal(_deferredKnot);
    }
    
    private void LoadStoryInternal(string knot)
    {
        // this should be handled by animating out, but just in case, skip the tween.
        if (_currentTween != null)
            SkipTween();
        
        // delete old items first
        foreach (Node child in _vboxContainer.GetChildren())
        {
            if (child != _bottomSpacer)
                child.QueueFree();
        }

        // A null knot continues from wherever the story currently stands.
        if (knot != null)
            Story.ChoosePathString(knot);
        
        Story.StoreVariable("debug", DEBUG);

        ContinueStory(true);
    }

    private async void ContinueStory(bool isFirst)
    {
        // generate ink string to show
        string inkString = "";
        // Collects every line up to the next choice point or the end into one passage.
        while (Story.CanContinue)
        {
            inkString += Story.Continue();
        }

        // handle tags (currently just opening webpages)
        foreach (string tag in Story.CurrentTags)
        {
            if (tag.StartsWith("LINK:"))
                OS.ShellOpen(tag[5..].StripEdges());
        }
        
        // if existing tween, skip to the end
        if (_currentTween != null)
            SkipTween();

        OnStoryTweenBegin?.Invoke();

        // create separator and ink text
        Control newSeparator = null;
        if (!string.IsNullOrEmpty(inkString))
        {
            // The first passage after a load gets no separator, so it snaps to the top instead of
            // scrolling.
            if (!isFirst)
            {
                newSeparator = _separator.Instantiate<Control>();
                _vboxContainer.AddChild(newSeparator);
            }

            _currentStoryText = _textScene.Instantiate<StoryText>();
            _currentStoryText.SetStoryText(inkString);
            _vboxContainer.AddChild(_currentStoryText);
        }
        else
        {
            // With no passage text there is nothing to type out and nothing to add to the scroll
            // height.
            _currentStoryText = null;
        }
        
        // get current choices, shuffle if applicable
        List<InkChoice> choices = new List<InkChoice>(Story.CurrentChoices);
        if (_randomizeNextChoices)
        {
            int n = choices.Count;
            while (n > 1)
            {
                n--;
                // Fisher–Yates shuffle: k is drawn from 0..n inclusive, so every ordering is
                // equally likely.
                int k = Rng.Next(n + 1);
                (choices[k], choices[n]) = (choices[n], choices[k]);
            }
            // Cleared so the shuffle applies only to the choice set that directly follows the ink
            // call.
            _randomizeNextChoices = false;
        }

        // add them to the scene
        _currentChoices.Clear();
        for (int i = 0; i < choices.Count; i++)
        {
            InkChoice choice = choices[i];
            
            StoryChoice choiceObject = _choiceScene.Instantiate<StoryChoice>();
            choiceObject.OnChoiceChosen += OnChoicePressed;
            _currentChoices.Add(choiceObject);
            
            _vboxContainer.AddChild(choiceObject);
            // Initialized after AddChild, so the choice node is already in the tree.
            choiceObject.Initialize(choice.Text, choice.Index, i);
        }
        
        // move spacer to the bottom
        _vboxContainer.MoveChild(_bottomSpacer, _vboxContainer.GetChildCount());

        // wait for all controls to resize
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        
        // prepare to animate in, if necessary
        _currentTween?.Kill();
        // Sizes are only read after the frame wait above, so the heights summed below reflect the
        // newly added controls.
        _currentTween = CreateTween().SetParallel();
        _currentTween.Finished += OnTweenFinished;
        if (!_shown)
        {
            AnimateIn();
            // Chain makes the scroll, typeout and choice steps wait until the slide-in has
            // finished instead of running alongside it.
            _currentTween.Chain(); // wait for the AnimateIn tween to stop
        }
        
        // set up our scroll position via bottom spacer
        float targetPosition = 0;
        if (_currentStoryText != null)
            targetPosition += _currentStoryText.Size.Y;
        foreach (StoryChoice c in _currentChoices)
            targetPosition += c.Size.Y;
        // Spacer height is the viewport height minus the new text, the new choices and _margin.
        // The new content can then scroll to the top even when it is short. Example: a 600px
        // viewport, 200px of text, two 50px choices and a 50px margin leave a 250px spacer.
        _bottomSpacer.CustomMinimumSize = new Vector2(0, _scrollContainer.Size.Y - targetPosition - _margin);

        // if there was preceding text (i.e. not the first loaded content), separate that from this content
        if (newSeparator != null)
        {
            // Scrolling to the separator puts it at the top of the view, pushing the earlier
            // passage out and bringing the new one in.
            _currentTween.TweenProperty(_scrollContainer, "scroll_vertical", newSeparator.Position.Y, 0.5f)
                .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.InOut);
        }
        else // otherwise snap to the top
        {
            _scrollContainer.ScrollVertical = 0;
        }

        // THEN prepare all typeout effects
        if (_currentStoryText != null)
            _currentStoryText.StartTypeout(_currentTween);

        // if there are no choices: chain a tween to end the story
        if (Story.CurrentChoices.Count == 0)
        {
            // With no choices left, the story ends once all queued animation has played.
            _currentTween.Chain().TweenCallback(Callable.From(CompleteStory));
        }
        // otherwise prepare all the choice animations
        else
        {
            foreach (StoryChoice c in _currentChoices)
                c.InitializeTween(_currentTween);
        }

        // do a tween callback once we're done
        _currentTween.Chain().TweenCallback(Callable.From(OnTweenComplete));
    }

    /// <summary>
    /// Stepping the tween far past its length runs every remaining step and callback at once,
    /// including CompleteStory when the story has no choices.
    /// </summary>
    private void SkipTween() => _currentTween?.CustomStep(99999);

    private void OnChoicePressed(int index)
    {
        // The choice has to be chosen before ContinueStory, which reads Story.CanContinue and the
        // next passage.
        Story.ChooseChoiceIndex(index);

        // delete all current controls
        foreach (StoryChoice c in _currentChoices)
            c.QueueFree();
        
        _currentChoices.Clear();
        
        ContinueStory(false);
    }

    private void CompleteStory()
    {
        OnStoryComplete?.Invoke(Story);
        AnimateOut();
    }

    private void OnTweenFinished()
    {
        _currentTween = null;
    }

    private void RandomizeNextChoices()
    {
        _randomizeNextChoices = true;
    }

    private void OnTweenComplete()
    {
        OnStoryTweenComplete?.Invoke();
    }

    // provides behavior for clicking to skip text
    public override void _GuiInput(InputEvent @event) // do not capitalize! _GuiInput is special in Godot.
    {
        // Only a left-button press skips; AcceptEvent keeps the click from reaching controls
        // behind the panel.
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } mouseEvent)
        {
            SkipTween();
            AcceptEvent();
        }
    }

    private void AnimateIn()
    {
        // Starts fully off the right edge with a transparent, unblurred backstop, so the tween
        // slides and fades it in.
        _storyContainer.Position = new Vector2(Size.X, 0);
        _backstop.SelfModulate = _backstop.SelfModulate with { A = 0 };
        _backstopBlurMaterial.SetShaderParameter("lod", 0f);
        Visible = true;
        _shown = true;
        
        _currentTween.Parallel().TweenProperty(_storyContainer, "position:x", Size.X - _storyContainer.Size.X, 0.4f)
            .SetEase(Tween.EaseType.In).SetTrans(Tween.TransitionType.Cubic);
        _currentTween.Parallel().TweenProperty(_backstop, "material:shader_parameter/lod", 2f, 0.4f)
            .SetEase(Tween.EaseType.In).SetTrans(Tween.TransitionType.Cubic);
        _currentTween.Parallel().TweenProperty(_backstop, "self_modulate:a", 1f, 0.2f)
            .SetEase(Tween.EaseType.In).SetTrans(Tween.TransitionType.Expo);
    }

    private void AnimateOut()
    {
        _storyContainer.Position = new Vector2(Size.X - _storyContainer.Size.X, 0);
        _backstop.SelfModulate = _backstop.SelfModulate with { A = 1 };
        _shown = false;
        
        _currentTween?.Kill();
        _currentTween = CreateTween().SetParallel();
        _currentTween.TweenProperty(_storyContainer, "position:x", Size.X, 0.4f)
            .SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        _currentTween.TweenProperty(_backstop, "material:shader_parameter/lod", 0f, 0.2f)
            .SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        _currentTween.TweenProperty(_backstop, "self_modulate:a", 0f, 0.4f)
            .SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Expo);
        
        // The panel is hidden only after the slide-out completes.
        _currentTween.Chain().TweenCallback(Callable.From(() =>
        {
            Visible = false;
            _currentTween = null;
        }));
    }
}
