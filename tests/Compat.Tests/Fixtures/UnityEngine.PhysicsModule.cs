// A UnityEngine module that only the reference libraries have.
namespace UnityEngine
{
    public static class Physics
    {
        public static float Gravity => -9.81f;
    }
}
