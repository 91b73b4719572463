// Stand-in for the citizen card reader library (LeitorCC over the eidpt middleware): the card in
// the reader is a JSON file named by the environment variable CC_CARD, holding Citizen's fields.
using System;
using System.IO;
using Newtonsoft.Json;

namespace eidpt
{
    /// <summary>
    /// A reader error; the message is "Error Code : n", as the middleware reports it.
    /// </summary>
    public class PteidException : Exception
    {
        public PteidException(int code) : base("Error Code : " + code) { }
    }
}

namespace LeitorCC
{
    public class Citizen
    {
        public string DocumentNumber { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Gender { get; set; }
        public string BirthDate { get; set; }
        public string Nationality { get; set; }
        public string TaxNumber { get; set; }
        public string SocialSecurityNumber { get; set; }
        public string HealthNumber { get; set; }
        public string ValidityEndDate { get; set; }
        public Address Address { get; set; }
    }

    public class Address
    {
        public string Street { get; set; }
        public string DoorNumber { get; set; }
        public string PostalCode { get; set; }
        public string Locality { get; set; }
        public string Municipality { get; set; }
        public string District { get; set; }
    }

    public class CCReaderAPI
    {
        const int CouldNotReadCard = 1104;
        const int InvalidCard = 1210;

        /// <summary>
        /// Reads the card in the reader; its address only when readAddress is true.
        /// </summary>
        public Citizen Read(bool readAddress)
        {
            var path = Environment.GetEnvironmentVariable("CC_CARD");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new eidpt.PteidException(CouldNotReadCard);

            Citizen citizen;
            try
            {
                citizen = JsonConvert.DeserializeObject<Citizen>(File.ReadAllText(path));
            }
            catch (JsonException)
            {
                throw new eidpt.PteidException(InvalidCard);
            }
            if (citizen == null || string.IsNullOrEmpty(citizen.DocumentNumber)) throw new eidpt.PteidException(InvalidCard);

            if (!readAddress) citizen.Address = null;
            return citizen;
        }
    }
}
