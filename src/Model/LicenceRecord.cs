/*
 * Holds one stored activation row: a machine name and key read back from the LicenceValidate
 * table.
 */
namespace BELVIVEL.Model
{
    public class LicenceRecord
    {
        public string IdentityName { get; set; }
        public string LicenceKey { get; set; }
    }
}
