// Stand-in for iTextSharp 5's iTextSharp.text.io.RandomAccessSourceFactory, which
// iTextSharp.LGPLv2.Core lacks. NORDEREN.Text.pdf only creates one and calls no member of it.
namespace iTextSharp.text.io
{
    public class RandomAccessSourceFactory
    {
    }
}
