/*
 * Carries one bridge exchange as display strings; SendCommand fills only Type and Command before
 * publishing it through OnWarpComm.
 */
using Turbolift;
using Turbolift.WarpClasses;

namespace DomainLogic.WarpComms
{
    public class WarpCommData
    {
        public string TimeStamp { get; set; }
        public string? Type { get; set; }
        public string? Command { get; set; }
        public string? PayloadType { get; set; }
        public string? Target { get; set; }
        public string? Source { get; set; }
        public string? Payload { get; set; }
    }
}
