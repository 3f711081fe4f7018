/*
 * Holds a shipment address attached to a form and turns it into a billing Contractor.
 * PrepareContractor builds the contractor name from the person and company, splits Street into
 * street, house number and premises number with Utils.ParseAddressStreet, and replaces empty text
 * fields with empty strings.
 */
using System.Collections.Generic;
using IxreVia.BillingSystem.Models;
using IxreVia.Utilities;

namespace IxreVia.Database.Models.Allegro
{
    public class FormShipmentAddress : Model
    {
        public string FormId;
        public string Country;
        public string Street;
        public string PostCode;
        public string City;
        public string FullName;
        public string Company;
        public string Phone;
        public string Nip;
        public System.DateTime CreatedDate;
        public long Type;

        public FormShipmentAddress(Table table) : base(table)
        {
        }

        /// <summary>
        /// Builds a new Contractor from this address; City is used for both the City and the Post
        /// fields.
        /// </summary>
        public Contractor PrepareContractor()
        {
            Contractor contractor = new Contractor();
            // The result is read below under the keys "Street", "HouseNumber" and
            // "PremisesNumber".
            Dictionary<string, string> parsedStreet = Utils.ParseAddressStreet(Street);

            if (!string.IsNullOrEmpty(FullName)) {
                contractor.Name = FullName;
            }

            // With both a name and a company the result is two lines, e.g. "Name\nCo"; with only a
            // company the name is just the company.
            if (!string.IsNullOrEmpty(Company)) {
                if (!string.IsNullOrEmpty(contractor.Name)) {
                    contractor.Name += "\n";
                }

                contractor.Name += Company;
            }

            // Null or empty values become "", so the contractor never receives null for these
            // fields.
            contractor.City = string.IsNullOrEmpty(City) ? "" : City;
            contractor.Country = string.IsNullOrEmpty(Country) ? "" : Country;
            contractor.HouseNumber = parsedStreet["HouseNumber"];
            contractor.PhoneNumber = string.IsNullOrEmpty(Phone) ? "" : Phone;
            contractor.Post = string.IsNullOrEmpty(City) ? "" : City;
            contractor.PostCode = string.IsNullOrEmpty(PostCode) ? "" : PostCode;
            contractor.PremisesNumber = parsedStreet["PremisesNumber"];
            contractor.Street = parsedStreet["Street"];

            return contractor;
        }
    }
}
