// Stand-in for UnityEngine's Application: version strings and the before-render event.
using UnityEngine.Events;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>
        /// A fixed string here; Unity reports the version of the engine actually running.
        /// </summary>
        public static string unityVersion => "2022.3.50f1";

        public static event UnityAction onBeforeRender;

        internal static void InvokeOnBeforeRender()
        {
            UnityAction handlers = onBeforeRender;
            if (handlers == null) return;
            foreach (UnityAction h in handlers.GetInvocationList())
                Messages.Safe(() => h(), h.Target as Object);
        }
    }
}
