/*
 * Loads the car prefabs from the Resources Cars folder and places each at its CarDataHolder.ID.
 * The array's length is the highest ID plus one, so a missing ID leaves a null slot: IDs 0 and 2
 * give [car0, null, car2]. When two prefabs share an ID, the later one loaded wins.
 */
using UnityEngine;

namespace OG
{
    public static class OGResources
    {
        public static class Cars
        {
            public const string FOLDER = "Cars";

            /// <summary>
            /// The car prefabs of Resources/Cars, each at the index of its CarDataHolder.ID.
            /// </summary>
            public static GameObject[] GetAll()
            {
                GameObject[] loaded = Resources.LoadAll<GameObject>(FOLDER);
                int count = 0;
                foreach (GameObject car in loaded)
                {
                    count = Mathf.Max(count, car.GetComponent<CarDataHolder>().ID + 1);
                }

                GameObject[] cars = new GameObject[count];
                foreach (GameObject car in loaded)
                {
                    cars[car.GetComponent<CarDataHolder>().ID] = car;
                }
                return cars;
            }
        }
    }
}
