using System;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Plain data holder with no checks of its own, so any property may be null or left at its
    /// default.
    /// </summary>
    internal class pocoRecall
    {
        public int Id { get; set; }
        public string AddedBy { get; set; }
        public string ComponentType { get; set; }
        public string Criteria { get; set; }
        public DateTime DateAdded { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string Reference { get; set; }
        public string Description { get; set; }

    }
}
