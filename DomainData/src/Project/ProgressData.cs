/*
 * Holds a status message and a progress value that callers can only read.
 */
namespace DomainData.Project;

public class ProgressData(string status, float progress)
{
    public string Status { get; private set; } = status;
    public float Progress { get; private set; } = progress;
}
