// Stand-in for the Input System's UI input module: a plain component that marks the EventSystem as driven by it.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule { }
}
