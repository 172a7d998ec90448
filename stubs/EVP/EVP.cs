// Stand-in for Edy's Vehicle Physics (namespace EVP): the members the project calls. Not EVP.
// VehicleController is the physics engine's stand-in: plain kinematics on the frame loop.
using System;
using UnityEngine;

namespace EVP
{
    public class VehicleController : MonoBehaviour
    {
        public float maxSpeed = 30f;
        public float acceleration = 8f;
        public float brakeDeceleration = 20f;
        public float maxSteerAngle = 35f;
        public float wheelbase = 2.5f;

        /// <summary>Metres per second along the car's forward direction.</summary>
        public float speed;
        public float throttleInput;
        public float brakeInput;
        public float steerInput;

        /// <summary>Stops the vehicle and clears its inputs.</summary>
        public void Reset()
        {
            speed = throttleInput = brakeInput = steerInput = 0f;
        }

        /// <summary>Throttle speeds up (or backs up), brake slows toward 0, steering turns as a bicycle does.</summary>
        void FixedUpdate()
        {
            float dt = Time.deltaTime;
            speed = Mathf.Clamp(speed + throttleInput * acceleration * dt, -maxSpeed / 3f, maxSpeed);
            float braking = brakeInput * brakeDeceleration * dt;
            speed = Math.Abs(speed) <= braking ? 0f : speed - Math.Sign(speed) * braking;

            float turn = speed * dt * (float)Math.Tan(steerInput * maxSteerAngle * Mathf.Deg2Rad) / wheelbase * Mathf.Rad2Deg;
            transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + turn, 0f);
            transform.position = transform.position + transform.forward * speed * dt;
        }
    }

    public class VehicleStandardInput : MonoBehaviour
    {
        public bool continuousForwardAndReverse = true;
    }

    public class VehicleDamage : MonoBehaviour
    {
    }

    public class VehicleVisuals : MonoBehaviour
    {
    }

    public class VehicleViewConfig : MonoBehaviour
    {
    }

    public class VehicleCameraController : MonoBehaviour
    {
        public Transform target;
    }
}
