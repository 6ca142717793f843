/*
 * Plain data holder for one card slot and its certificate, listed by ExternalSignature.GetCards
 * and shown by frmAddCard. Every value is a string, dates included, and nothing is checked.
 */
using System;

namespace ZalmeTra
{
    public class SmartCard
    {
        public String SlotDescription { get; set; }
        public String ManufacturerID { get; set; }
        public String Model { get; set; }
        public String TokenLabel { get; set; }
        public String TokenSerial { get; set; }
        public String IssuerOrganization { get; set; }
        public String IssuerName { get; set; }
        public String SerialNumber { get; set; }
        public String SubjectOrganization { get; set; }
        public String SubjectName { get; set; }
        public String ValidFrom { get; set; }
        public String ValidTo { get; set; }
        public String CardType { get; set; }
    }
}
