/*
 * Pairs an integer code with a text message as a plain result carrier.
 */
namespace Nexus.Retail.Shared.Models
{
    public class ResultMessage
    {
        public int actiune { get; set; }
        public string mesaj { get; set; }
    }
}
