// Stand-in for Edy's Vehicle Physics (namespace EVP): the members the project calls.
// Not EVP.
using UnityEngine;

namespace EVP
{
    public class VehicleController : MonoBehaviour
    {
        public float speed;
        public float throttleInput;
        public float brakeInput;
        public float steerInput;

        /// <summary>Stops the vehicle and clears its inputs.</summary>
        public void Reset()
        {
            speed = throttleInput = brakeInput = steerInput = 0f;
        }
    }
}
