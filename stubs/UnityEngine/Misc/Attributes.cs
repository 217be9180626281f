// Stand-in for the Unity engine: the inspector and menu attributes that src/ puts on its classes, fields and methods.
using System;

namespace UnityEngine {
    /// <summary>A header above a field in the inspector. Repeats on one field (RewarderSimpleComponent.cs:415).</summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
    public class HeaderAttribute : Attribute {
        public readonly string header;

        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class TooltipAttribute : Attribute {
        public readonly string tooltip;

        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class RangeAttribute : Attribute {
        public readonly float min;
        public readonly float max;

        public RangeAttribute(float min, float max) {
            this.min = min;
            this.max = max;
        }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
    public class SpaceAttribute : Attribute {
        public readonly float height;

        public SpaceAttribute() { height = 8f; }
        public SpaceAttribute(float height) { this.height = height; }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class TextAreaAttribute : Attribute {
        public readonly int minLines;
        public readonly int maxLines;

        public TextAreaAttribute(int minLines, int maxLines) {
            this.minLines = minLines;
            this.maxLines = maxLines;
        }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class MultilineAttribute : Attribute {
        public readonly int lines;

        public MultilineAttribute() { lines = 3; }
        public MultilineAttribute(int lines) { this.lines = lines; }
    }

    /// <summary>A menu item in the component's context menu that calls the method (the editor's; here a marker for reflection).</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute {
        public readonly string menuItem;

        public ContextMenu(string itemName) { menuItem = itemName; }
    }

    /// <summary>Hides a field from the inspector. src/ also puts it on a property (RandomStartPoseChooser.cs:39).</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class HideInInspector : Attribute {
    }

    /// <summary>Makes a non-public field serialized (AddComponent's defaults and JsonUtility honour it).</summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed class SerializeField : Attribute {
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class CreateAssetMenuAttribute : Attribute {
        public string menuName { get; set; }
        public string fileName { get; set; }
        public int order { get; set; }
    }

    /// <summary>The component's place in the Add Component menu. src/ also puts it on a method (SmoothFollow.cs:16).</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public sealed class AddComponentMenu : Attribute {
        public string componentMenu { get; }

        public AddComponentMenu(string menuName) { componentMenu = menuName; }
    }
}

namespace UnityEngine.Serialization {
    /// <summary>The names a field was serialized under before it was renamed.</summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute {
        public string oldName { get; }

        public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
    }
}

namespace UnityEngine.Assertions {
    /// <summary>Only the type: src/ names it (an alias at ObservationCollectorSO.cs:5) but calls none of its members.</summary>
    public static class Assert {
    }
}
