/*
 * Holds the portal's JSON answer, such as {"Result":"L"}, whose one-letter code activation turns
 * into a message.
 */
namespace BELVIVEL.Model
{
    public class ApiResponse
    {
        public string Result { get; set; }
    }
}
