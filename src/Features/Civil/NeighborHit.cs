/*
 * Holds a survey point together with its index and a distance value.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil
{
    public struct NeighborHit
    {
        public int Index;
        public SurveyPoint Point;
        public double Distance;
    }
}
