/*
 * Checks the input component's three steering modes and its gear display through the public
 * surface alone. The constructor builds one object with the input component, a SteeringWheel,
 * three control panels, three gear sprites and a gear image, then runs one frame so startup logic
 * has run before any test. Each test switches `ControlType` or `ManualTransmission` and checks
 * which GUI object becomes active and what `Steer` reads after frames pass.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class InputManagerTests : WorldTest
{
    InputManager3 input;
    GameObject[] controls;
    /// <summary>
    /// Three distinct sprite instances, so `Assert.Same` can tell which one the gear image shows.
    /// </summary>
    Sprite[] gears = { new Sprite(), new Sprite(), new Sprite() };

    public InputManagerTests()
    {
        // Index order matters: `ControlType` 0, 1 and 2 are expected to show the accelerometer,
        // arrows and wheel panels in that order.
        controls = new[] { Obj("accelerometer"), Obj("arrows"), Obj("wheel") };
        input = Add<InputManager3>("input", m =>
        {
            m.gameObject.AddComponent<SteeringWheel>();
            m.controlGui = controls;
            m.transmissionPic = gears;
            m.transmissionGui = Image("gear").gameObject;
        });
        FrameLoop.Step();
    }

    [Fact]
    public void ArrowsSteerSmoothlyAndBothButtonsCancel()
    {
        // The arrows panel starts hidden, so switching to type 1 is what shows it.
        Assert.False(controls[1].activeSelf);
        input.ControlType = 1;
        Assert.True(controls[1].activeSelf);

        input.RightSteerBtn = true;
        FrameLoop.Step();
        // One frame moves steering only part of the way, so it is above zero but well below full.
        Assert.InRange(input.Steer, 0.01f, 0.5f);
        FrameLoop.Run(1f);
        Assert.InRange(input.Steer, 0.95f, 1f);

        input.LeftSteerBtn = true;
        FrameLoop.Run(1f);
        // With both buttons held the two directions cancel and steering settles back near zero.
        Assert.InRange(input.Steer, -0.05f, 0.05f);
    }

    [Fact]
    public void AccelerometerAndWheelSteer()
    {
        input.ControlType = 0;
        Input.acceleration = new Vector3(0.3f, 0f, 0f);
        FrameLoop.Step();
        // The low-pass filter moves a sixth of the way from 0 per 1/60 s.
        Assert.Equal(0.05f, input.Steer, 3);

        var wheel = input.GetComponent<SteeringWheel>();
        Assert.False(wheel.enabled);
        input.ControlType = 2;
        Assert.True(wheel.enabled);
        // Dragging from (0, 100) to (100, 0) is expected to give half right steer, and releasing
        // returns it to exactly zero.
        wheel.OnPointerDown(new PointerEventData { position = new Vector2(0f, 100f) });
        wheel.OnDrag(new PointerEventData { position = new Vector2(100f, 0f) });
        FrameLoop.Step();
        Assert.Equal(0.5f, input.Steer, 3);
        wheel.OnPointerUp(new PointerEventData());
        FrameLoop.Step();
        Assert.Equal(0f, input.Steer);
    }

    [Fact]
    public void GearsFlipTheirSpriteAndTransmissionOffHidesItsGui()
    {
        var gear = input.transmissionGui;
        Assert.False(gear.activeSelf);
        input.ManualTransmission = true;
        Assert.True(gear.activeSelf);
        Assert.Same(gears[0], gear.GetComponent<Image>().sprite);

        input.GearUp();
        // Going up from the first gear shows the third sprite, and going down shows the first
        // sprite again.
        Assert.Same(gears[2], gear.GetComponent<Image>().sprite);
        input.GearDown();
        Assert.Same(gears[0], gear.GetComponent<Image>().sprite);

        input.ManualTransmission = false;
        Assert.False(gear.activeSelf);
    }
}
