using System.Windows.Forms;

namespace NORDEREN.GUI
{
    /// <summary>
    /// Eine ListView, die mit einer Puffereinrichtung gepatcht wurde, um ein Flackern zu verhindern.
    /// </summary>
    public class BufferedListView : ListView
    {
        public BufferedListView()
        {
            // Draws into a buffer before painting, so updating items does not flicker.
            this.DoubleBuffered = true;
        }
    }
}
