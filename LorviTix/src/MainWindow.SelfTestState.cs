using System.Text.Json.Nodes;

namespace LorviTix;

public partial class MainWindow
{
    // Running tally of one self-test, passed by ref to SelfTestAddCheck.
    private struct SelfTestState
    {
        public int passed;
        public int failed;
        public JsonArray checks;

        public SelfTestState()
        {
            checks = new JsonArray();
        }
    }
}
