/*
 * Holds a machine name, licence key and GlobalIp, each a settable string.
 */
namespace BELVIVEL.Model
{
    public class LicenceRequest
    {
        public string MachineName { get; set; }
        public string LicenceKey { get; set; }
        public string GlobalIp { get; set; }
    }
}
