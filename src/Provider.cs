/*
 * Plain data for one provider: id, description and two provider identifiers.
 */
namespace IxviRo
{
    public class Provider
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public string ProviderId { get; set; }
        public string VivaProviderId { get; set; }
    }
}
