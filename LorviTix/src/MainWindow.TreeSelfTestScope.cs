using System.Windows.Controls;
using System.Windows.Threading;

namespace LorviTix;

public partial class MainWindow
{
    // State half of the timer-driven tree self-test (its OnTimerTick is in MainWindow.TreeSelfTestRun.cs).
    private sealed partial class TreeSelfTestState
    {
        internal MainWindow owner = null!;
        internal int tries;
        internal string outJson = "";
        internal string src = "";
        internal DispatcherTimer timer = null!;
    }

    // The values one tree self-test run works on, with the predicates it hands to LINQ.
    private sealed class TreeSelfTestScope
    {
        public TreeSelfTestState parent = null!;
        public SemanticModelSummary? model;
        public SemanticStoreySummary? storey;
        public SemanticCategorySummary? category;
        public ElementSemanticSummary? element;
        public int semanticTotal;
        public StoreyFilterGroup? testedStorey;

        internal bool IsModelNode(TreeViewItem item) => IsModelTreeItem(item, model!);

        internal bool IsStoreyNode(TreeViewItem item) => IsStoreyTreeItem(item, storey!);

        internal bool IsCategoryNode(TreeViewItem item) => IsCategoryTreeItem(item, category!);

        internal bool IsSelectedElement(ElementSemanticSummary candidate) => IsSameElement(candidate, element!);

        internal bool IsStoreyMenuItem(MenuItem item) => IsPartialStoreyMenuItem(item, semanticTotal);

        internal bool IsFilteredToStorey(SemanticModelSummary item) => parent.owner.ModelMatchesStoreyFilter(testedStorey!, item);
    }

    // The model a tree self-test run checks when no model carries semantics.
    private sealed class V2ModelScope
    {
        public SemanticModelSummary v2 = null!;

        internal bool IsModelNode(TreeViewItem item) => IsModelTreeItem(item, v2);
    }
}
