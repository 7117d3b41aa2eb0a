using System;

namespace ObdeNix.ALPR.Repository.Models
{
    /// <summary>
    /// One vehicle visit. HasIn and HasOut tell whether the entry and the exit have happened yet;
    /// InTime and OutTime mean nothing while they are false.
    /// </summary>
    public class VisitCustomerModel
    {
        public string LicensePlate { get; set; }
        public bool NotFoundPlate { get; set; }
        public bool HasIn { get; set; }
        public DateTime InTime { get; set; }
        public string InCameraName { get; set; }
        public bool HasOut { get; set; }
        public DateTime OutTime { get; set; }
        public string OutCameraName { get; set; }
        public string CustomerName { get; set; }
    }
}
