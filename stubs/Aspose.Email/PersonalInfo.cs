// Stand-in for Aspose.Email's contact: the members that EmailConverter calls, reading vCards through
// FolkerKinzel.VCards. Not Aspose's code.
using FolkerKinzel.VCards;

namespace Aspose.Email.PersonalInfo
{
    public enum ContactSaveFormat { VCard }

    public class Contact
    {
        public string? DisplayName { get; private init; }
        public List<EmailAddress> EmailAddresses { get; } = new();
        public List<PhoneNumber> PhoneNumbers { get; } = new();

        public static Contact Load(Stream stream)
        {
            var card = Vcf.Deserialize(stream).FirstOrDefault() ?? throw new FormatException("No vCard in the input.");
            var contact = new Contact { DisplayName = card.DisplayNames?.FirstOrDefault(n => n?.Value != null)?.Value };
            foreach (var email in card.EMails ?? []) if (email?.Value != null) contact.EmailAddresses.Add(new EmailAddress(email.Value));
            foreach (var phone in card.Phones ?? []) if (phone?.Value != null) contact.PhoneNumbers.Add(new PhoneNumber(phone.Value));
            return contact;
        }
    }

    public record EmailAddress(string Address);

    public record PhoneNumber(string Number);
}
