/*
 * Holds computed quantity results for a civil component, including volume, formwork, area, lengths
 * and section area.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil
{
    public sealed class CivilQuantities
    {
        public double Volume { get; set; }
        public double Formwork { get; set; }
        public double Area { get; set; }
        public double Length { get; set; }
        public double Perimeter { get; set; }
        public double SectionArea { get; set; }
    }
}
