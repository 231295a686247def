/*
 * Pairs a status text with a float progress value; the constructor sets both, and neither changes
 * afterwards.
 */
namespace DomainLogic.Parsers
{
    public class ProgressData
    {
        public ProgressData(string status, float progress)
        {
            Status = status;
            Progress = progress;
        }

        public string Status { get; private set; }

        public float Progress { get; private set; }
    }
}
