// Stand-in for UI Automation (System.Windows.Automation), which Mono lacks: the desktop's children
// are this process's open forms, named by their AccessibleName and bounded by their Bounds.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace System.Windows.Automation
{
    public enum TreeScope
    {
        Children
    }

    public class Condition
    {
        public static readonly Condition TrueCondition = new Condition();
    }

    public struct AutomationElementInformation
    {
        public string Name { get; set; }
        public Rectangle BoundingRectangle { get; set; }
    }

    public class AutomationElementCollection : List<AutomationElement>
    {
    }

    public class AutomationElement
    {
        public static AutomationElement RootElement { get; } = new AutomationElement();

        public AutomationElementInformation Current { get; private set; }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            AutomationElementCollection children = new AutomationElementCollection();
            foreach (Form form in Application.OpenForms)
                children.Add(new AutomationElement { Current = new AutomationElementInformation { Name = form.AccessibleName, BoundingRectangle = form.Bounds } });
            return children;
        }
    }
}
