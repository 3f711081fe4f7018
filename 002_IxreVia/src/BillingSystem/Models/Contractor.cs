namespace IxreVia.BillingSystem.Models
{
    public class Contractor
    {
        public long Id;
        public string Code;
        public string Name;
        public string Nip;
        public string Street;
        public string HouseNumber;
        public string PremisesNumber;
        public string PostCode;
        public string City;
        public string Post;
        public string Country;
        public string PhoneNumber;
        public string Email;
        public string Description;
        public string BuyerLogin;
        public string Source;

        /// <summary>
        /// Returns 0 when both describe the same party: the same name, address and NIP, an empty
        /// value equal to a missing one. Any contractor compares greater than null.
        /// </summary>
        public int CompareTo(Contractor contractor)
        {
            if (contractor == null)
            {
                return 1;
            }

            string[] mine = { Name, Nip, Street, HouseNumber, PremisesNumber, PostCode, City, Country };
            string[] theirs = { contractor.Name, contractor.Nip, contractor.Street, contractor.HouseNumber, contractor.PremisesNumber, contractor.PostCode, contractor.City, contractor.Country };

            for (int i = 0; i < mine.Length; i++)
            {
                int result = string.Compare((mine[i] ?? "").Trim(), (theirs[i] ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase);
                if (result != 0)
                {
                    return result;
                }
            }

            return 0;
        }
    }
}
