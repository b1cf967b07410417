// Stand-in for UnityEngine.UI's auto layout: a vertical layout group that stacks its active
// children from the top of its rect (every frame while enabled, and on a forced rebuild),
// LayoutElement.ignoreLayout to keep a child out of it, and LayoutRebuilder.
namespace UnityEngine.UI
{
    public abstract class LayoutGroup : MonoBehaviour
    {
        public abstract void SetLayoutVertical();

        // An enabled group keeps its children in place, as the engine's layout pass does.
        private void Update()
        {
            SetLayoutVertical();
        }

        protected static bool IgnoresLayout(Transform child)
        {
            LayoutElement element = child.GetComponent<LayoutElement>();
            return element != null && element.enabled && element.ignoreLayout;
        }
    }

    public class VerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }

        /// <summary>Children keep their size; each is placed below the previous one, left-aligned.</summary>
        public override void SetLayoutVertical()
        {
            if (transform is not RectTransform rect) return;
            Rect area = rect.rect;
            float top = area.yMax;
            for (int i = 0; i < rect.childCount; i++)
            {
                if (rect.GetChild(i) is not RectTransform child || !child.gameObject.activeSelf || IgnoresLayout(child)) continue;
                Rect size = child.rect;
                Vector3 local = child.localPosition;
                child.localPosition = new Vector3(area.xMin + size.width * child.pivot.x,
                    top - size.height * (1f - child.pivot.y), local.z);
                top -= size.height + spacing;
            }
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Lays out every enabled group at and below the root now.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            foreach (LayoutGroup group in layoutRoot.GetComponentsInChildren<LayoutGroup>(false))
                if (group.enabled) group.SetLayoutVertical();
        }
    }
}
