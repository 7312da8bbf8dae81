namespace LorviTix;

public partial class NativeViewer
{
}
