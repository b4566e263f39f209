// Stand-in for Unity's key codes (UnityEngine.KeyCode): the keys the plug-in binds, with Unity's
// values.
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        F = 102,
        H = 104,
        J = 106,
        K = 107,
        L = 108,
        Y = 121
    }
}
