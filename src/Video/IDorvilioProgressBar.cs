/*
 * Contract for a progress display holding a numeric value and a text label.
 */
namespace GalriLix.Video
{
    interface IDorvilioProgressBar
    {

        void UpdateLabel(string label);

        double Value { get; set; }

    }
}
