/*
 * Checks the gamepad pointer, the gamepad scroll stick and the touch joystick through the mouse
 * position, a Scrollbar and RectTransforms, with input scripted as press, release, hover, touch
 * and wait steps. Gamepad and touch input must stop affecting the pointer or joystick while the
 * local player has controls, and the joystick must not exist outside mobile.
 */
using MetaversePack.Runtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

public class ControlsTests
{
    /// <summary>
    /// The gamepad pointer is read back as the current mouse position.
    /// </summary>
    private static Vector2 Pointer => Mouse.current.position.ReadValue();

    [Fact]
    public void GamepadStickMovesThePointerFasterTheLongerItIsHeldInsideTheScreen()
    {
        Play.Start();
        Play.Do("press UI/GamepadPointer 1 0", "wait 0.1");
        // The pointer starts at x 960, so this is the distance covered in the first 0.1 s. The
        // next 0.1 s must cover more, which shows the pointer accelerating.
        var early = Pointer.x - 960;
        Play.Do("wait 0.1");
        Assert.True(Pointer.x - 960 - early > early);
        Assert.Equal(540, Pointer.y);
        Play.Do("wait 2");
        // After two seconds of holding, x stops at 1920.
        Assert.Equal(1920, Pointer.x);
        // A short opposite tap and release must leave the pointer where it stopped, with no drift
        // over the next half second.
        Play.Do("release UI/GamepadPointer", "press UI/GamepadPointer -1 0", "wait 0.02", "release UI/GamepadPointer");
        var stopped = Pointer;
        Play.Do("wait 0.5");
        Assert.Equal(stopped, Pointer);
    }

    [Fact]
    public void ScrollStickMovesTheScrollbarUnderThePointer()
    {
        Play.Start();
        var scrollbar = Play.Get<Scrollbar>("Canvas/Scrollbar");
        Play.Do("press UI/GamepadScrollbar 0 1", "wait 0.5", "release UI/GamepadScrollbar");
        // Without hovering, the scroll stick leaves the value at 0.
        Assert.Equal(0, scrollbar.value);
        Play.Do("hover Canvas/Scrollbar", "press UI/GamepadScrollbar 1 0.5", "wait 0.5", "release UI/GamepadScrollbar");
        // Hovered, with the scene's own direction, a half tilt held for 0.5 s must move the value
        // by about a quarter. After switching to LeftToRight, a full horizontal tilt held for a
        // second pushes it to the clamped 1.
        Assert.InRange(scrollbar.value, 0.24f, 0.27f);
        scrollbar.direction = Scrollbar.Direction.LeftToRight;
        Play.Do("press UI/GamepadScrollbar 1 0.5", "wait 1", "release UI/GamepadScrollbar");
        Assert.Equal(1f, scrollbar.value);
        // Unhovering while the stick is still held freezes the value.
        Play.Do("press UI/GamepadScrollbar -1 -1", "unhover Canvas/Scrollbar");
        var left = scrollbar.value;
        Play.Do("wait 0.5", "release UI/GamepadScrollbar");
        Assert.Equal(left, scrollbar.value);
        Play.Do("hover Canvas/Scrollbar", "press UI/GamepadScrollbar -1 -1", "wait 0.5");
        // Hovered again, a full opposite tilt held for 0.5 s lowers the value by about 0.5.
        Assert.Equal(left - 0.5f, scrollbar.value, 0.02f);
    }

    [Fact]
    public void PointerStaysStillWhileThePlayerHasControls()
    {
        Scene.Hub();
        Play.Do("press UI/GamepadPointer 1 0", "wait 0.5", "release UI/GamepadPointer");
        // The stick must not move the pointer while the player has controls; after
        // ToggleControls(false) it must.
        Assert.Equal(new Vector2(960, 540), Pointer);
        Player.localPlayerInstance.ToggleControls(false);
        Play.Do("press UI/GamepadPointer 1 0", "wait 0.1");
        Assert.True(Pointer.x > 960);
    }

    [Fact]
    public void TouchJoystickFollowsTheLeftFingerAndTheRightOneTurnsTheView()
    {
        Scene.Hub(mobile: true);
        Vector2 move = default, view = default;
        VirtualGamepadControls.OnVirtualGamepadMove += v => move = v;
        VirtualGamepadControls.OnVirtualGamepadView += v => view = v;
        var border = Play.Get<RectTransform>("Canvas/Joystick/Border");
        var knob = Play.Get<RectTransform>("Canvas/Joystick/Border/Knob");
        Assert.False(border.gameObject.activeSelf);
        // The border appears where the first finger lands, at (200, 300). A 60-pixel drag puts the
        // knob at (60, 0) and reports a move of (0.4, 0).
        Play.Do("touch down 1 200 300", "touch move 1 260 300");
        Assert.True(border.gameObject.activeSelf);
        Assert.Equal(new Vector2(200, 300), (Vector2)border.position);
        Assert.Equal(new Vector2(60, 0), knob.anchoredPosition);
        Assert.Equal(new Vector2(0.4f, 0), move);
        Play.Do("touch move 1 900 300");
        // A drag far past the border stops the knob at x 250.
        Assert.Equal(250, knob.anchoredPosition.x, 3);
        // A second finger on the right side reports its own drag, (20, -10), as view input.
        Play.Do("touch down 2 1500 500", "touch move 2 1520 490");
        Assert.Equal(new Vector2(20, -10), view);
        // Lifting the joystick finger hides the border and resets move to zero.
        Play.Do("touch up 1");
        Assert.False(border.gameObject.activeSelf);
        Assert.Equal(Vector2.zero, move);
        Play.Do("touch down 3 10 1075");
        // A touch near the corner, at (10, 1075), places the border inward at (150, 930).
        Assert.Equal(new Vector2(150, 930), (Vector2)border.position);
    }

    [Fact]
    public void NoJoystickWhileControlsAreOffOrOffMobile()
    {
        Scene.Hub(mobile: true);
        Player.localPlayerInstance.ToggleControls(false);
        Play.Do("touch down 1 200 300");
        Assert.False(Host.Find("Canvas/Joystick/Border").activeSelf);
        Scene.Hub();
        Play.Do("wait 0.1");
        // On a hub loaded without mobile, the joystick object must not exist, so Host.Find throws.
        Assert.Throws<System.ArgumentException>(() => Host.Find("Canvas/Joystick"));
    }
}
