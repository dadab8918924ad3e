/*
 * Implements the legacy certificate policy hook so that a server certificate is accepted only when
 * its validation problem code is zero.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace RALLAVIK.SMSService
{
    public class MyCertPolicy : ICertificatePolicy
    {
        public MyCertPolicy() { }

        public bool CheckValidationResult(
            ServicePoint sp, X509Certificate cert, WebRequest req,
            int problem)
        {
            return problem == 0; // Accept only certificates without validation problems
        }
    }
}
