// Stand-in for the CAD host's status-bar progress meter (Autodesk.AutoCAD.Runtime.ProgressMeter):
// it counts the steps; the stand-in has no status bar to draw it on.
namespace Autodesk.AutoCAD.Runtime
{
    public partial class ProgressMeter : DisposableWrapper
    {
        private int _limit, _position;
        public void Start(string displayString) { _position = 0; }
        public void SetLimit(int max) => _limit = max;
        public void MeterProgress() { if (_position < _limit) _position++; }
        public void Stop() { _position = _limit; }
    }
}
