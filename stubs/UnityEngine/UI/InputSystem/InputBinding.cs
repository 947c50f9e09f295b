// Stand-in for UnityEngine.InputSystem's InputBinding: a control path such as "<Mouse>/rightButton".
namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public InputBinding(string path)
        {
            this.path = path;
        }

        public string path { get; set; }

        /// <summary>The path in use; nothing overrides bindings here, so it is the path.</summary>
        public string effectivePath => path;
    }
}
