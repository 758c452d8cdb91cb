// A look-alike of System.Windows.Size, which WidgetPack's DefaultSize and MinSize name, so the
// pack parser compiles in this plain net10.0 project. It holds no logic of the program.
namespace System.Windows
{
    public readonly struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; }
        public double Height { get; }
    }
}
