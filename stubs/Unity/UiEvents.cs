// Stand-in for UnityEngine.EventSystems (engine UI events): UIBehaviour, EventSystem, pointer data, raycast results, click and submit handlers.
#nullable disable
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }

    public class EventSystem : UIBehaviour
    {
        /// <summary>The most recently enabled event system.</summary>
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        protected override void OnEnable() => current = this;
        /// <summary>
        /// Disabling the current system leaves null here, while Unity hands current to another
        /// enabled event system.
        /// </summary>
        protected override void OnDisable() { if (current == this) current = null; }

        /// <summary>Every active GraphicRaycaster's hits, highest canvas sortingOrder first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in FindObjectsOfType<GraphicRaycaster>().Where(r => r.isActiveAndEnabled).OrderByDescending(r => r.GetComponent<Canvas>()?.sortingOrder ?? 0))
                r.Raycast(eventData, raycastResults);
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISubmitHandler { void OnSubmit(BaseEventData eventData); }
}
