/*
 * Supplies a legacy ICertificatePolicy that passes a server certificate only when
 * certificateProblem is zero and rejects any nonzero problem code.
 */
using System.Security.Cryptography.X509Certificates;
using System.Net;

namespace EAGetMail
{
    public class ClientAcceptAllCertificatePolicy : ICertificatePolicy {
        public ClientAcceptAllCertificatePolicy() {}
        public bool CheckValidationResult(ServicePoint srvPoint,
            X509Certificate certificate, WebRequest request, int certificateProblem)
        {
            return certificateProblem == 0; 
        }
    }

}
