/*
 * Pairs a short id string with an integer report type defaulting to zero.
 */
namespace DorvaRa.API.Internal
{
    internal class ReportRequest
    {
        public string shortId = null;
        public int reportType = 0;
    }
}
