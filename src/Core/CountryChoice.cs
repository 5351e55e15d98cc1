/*
 * Holds an ID, display label and country code.
 */
namespace Tortetix.Windows.Core
{
    public sealed class CountryChoice
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string CountryCode { get; set; } = "";
    }
}
