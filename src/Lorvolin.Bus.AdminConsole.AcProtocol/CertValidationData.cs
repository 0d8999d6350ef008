using System;
using System.Security.Cryptography.X509Certificates;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// Holds the outcome of checking one server certificate: three check flags, the server
    /// certificate's fields as strings, and the subject and thumbprint of the last element of its
    /// chain. The constructor sets every string to empty and every flag to false, so a field that
    /// was never filled reads as a failed check rather than as null.
    /// </summary>
    public class CertValidationData
    {

        #region fields

        /// <summary>
        /// result( 200 success, others error )
        /// </summary>
        private int _result;

        /// <summary>
        /// Certification chain 
        /// </summary>
        private bool _bTrustedChain;

        /// <summary>
        /// Expiration
        /// </summary>
        private bool _bValidTime;

        /// <summary>
        /// Revoked
        /// </summary>
        private bool _bNotRevoded;

        /// <summary>
        /// Verification time
        /// </summary>
        private ValueType _verificationTime;

        // server

        /// <summary>
        /// subject
        /// </summary>
        private string _serverSubject;
        /// <summary>
        /// issuer
        /// </summary>
        private string _serverIssuer;
        /// <summary>
        /// format
        /// </summary>
        private string _serverFormat;
        /// <summary>
        /// EffectiveDate
        /// </summary>
        private string _serverEffectiveDateString;

        /// <summary>
        /// Expiration Date
        /// </summary>
        private string _serverExpirationDateString;

        /// <summary>
        /// Expiration 
        /// </summary>
        private DateTime _serverExpirationDate;

        /// <summary>
        /// Key algorithm
        /// </summary>
        private string _serverKeyAlgorithm;
        /// <summary>
        /// Public key
        /// </summary>
        private string _serverPublicKey;

        /// <summary>
        /// Serial number
        /// </summary>
        private string _serverSerialNumber;

        // TrustRootCA
        /// <summary>
        /// subject
        /// </summary>
        private string _rootSubject;
        /// <summary>
        /// thumbprint
        /// </summary>
        private string _rootThumbprint;

        #endregion fields

        #region prop

        //
        // result(200 success, others error)
        //

        public int Result
        {
            // The constructor sets this to 0, and only 200 counts as success, so an object that
            // was never filled in reads as an error.
            get { return _result; }
            set { _result = value; }
        }

        //
        // Certification chain
        //

        public bool bTrustedChain
        {
            get { return _bTrustedChain; }
            set { _bTrustedChain = value; }
        }

        //
        // Expiration
        //

        public bool bValidTime
        {
            get { return _bValidTime; }
            set { _bValidTime = value; }
        }

        //
        // Revoked
        //

        public bool bNotRevoded
        {
            get { return _bNotRevoded; }
            set { _bNotRevoded = value; }
        }

        //
        // Verification time
        //

        public ValueType VerificationTime
        {
            // Holds a boxed value, and a reader has to cast it back to DateTime. The constructor
            // stores DateTime.Now, the local time when the object was created rather than when the
            // check ran.
            get { return _verificationTime; }
            set { _verificationTime = value; }
        }

        //
        // subject
        //

        public string ServerSubject
        {
            get { return _serverSubject; }
            set { _serverSubject = value; }
        }

        //
        // issuer
        //

        public string ServerIssuer
        {
            get { return _serverIssuer; }
            set { _serverIssuer = value; }
        }

        //
        // format
        //

        public string ServerFormat
        {
            get { return _serverFormat; }
            set { _serverFormat = value; }
        }

        //
        // EffectiveDate
        //

        public string ServerEffectiveDateString
        {
            get { return _serverEffectiveDateString; }
            set { _serverEffectiveDateString = value; }
        }

        //
        // Expiration String
        //

        public string ServerExpirationDateString
        {
            get { return _serverExpirationDateString; }
            set { _serverExpirationDateString = value; }
        }

        //
        // Expiration Date
        //

        public DateTime ServerExpirationDate
        {
            // Stays DateTime.MinValue until SetServerData parses the expiration string, so a
            // comparison against it treats an unparsed date as long past.
            get { return _serverExpirationDate; }
            set { _serverExpirationDate = value; }
        }

        //
        // Key algorithm
        //

        public string ServerKeyAlgorithm
        {
            get { return _serverKeyAlgorithm; }
            set { _serverKeyAlgorithm = value; }
        }

        //
        // Public key
        //

        public string ServerPublicKey
        {
            get { return _serverPublicKey; }
            set { _serverPublicKey = value; }
        }

        //
        // Serial number
        //

        public string ServerSerialNumber
        {
            get { return _serverSerialNumber; }
            set { _serverSerialNumber = value; }
        }

        //
        // TrustRootCA subject
        //

        public string RootSubject
        {
            get { return _rootSubject; }
            set { _rootSubject = value; }
        }

        //
        // Thumbprint
        //

        public string RootThumbprint
        {
            get { return _rootThumbprint; }
            set { _rootThumbprint = value; }
        }

        #endregion prop


        #region code

        /// <summary>
        /// constructor
        /// </summary>
        public CertValidationData()
        {
            _result = 0;

            // Certification chain
            _bTrustedChain = false;
            // Expiration
            _bValidTime = false;
            // Revoked
            _bNotRevoded = false;
            // Verification time
            _verificationTime = DateTime.Now;

            // server

            // subject
            _serverSubject = string.Empty;
            // issuer
            _serverIssuer = string.Empty;
            // format
            _serverFormat = string.Empty;
            // EffectiveDate
            _serverEffectiveDateString = string.Empty;
            // Expiration date
            _serverExpirationDateString = string.Empty;

            // Expiration dateFormat変換後
            _serverExpirationDate = DateTime.MinValue;

            // Key algorithm
            _serverKeyAlgorithm = string.Empty;
            // Public key
            _serverPublicKey = string.Empty;
            // Serial number
            _serverSerialNumber = string.Empty;

            // TrustRootCA

            // subject
            _rootSubject = string.Empty;
            // thumbprint
            _rootThumbprint = string.Empty;
        }

        /// <summary>
        /// SetServerData
        /// </summary>
        /// <param name="certificate"></param>
        public void SetServerData(X509Certificate certificate)
        {
            // subject
            _serverSubject = certificate.Subject;
            // issuer
            _serverIssuer = certificate.Issuer;
            // format
            _serverFormat = certificate.GetFormat();
            // EffectiveDate
            _serverEffectiveDateString = certificate.GetEffectiveDateString();
            // Expiration Date
            _serverExpirationDateString = certificate.GetExpirationDateString();
            // Key algorithm
            _serverKeyAlgorithm = certificate.GetKeyAlgorithm();
            // Public key
            _serverPublicKey = certificate.GetPublicKeyString();
            // Serial number
            _serverSerialNumber = certificate.GetSerialNumberString();

            // Expiration Date comparisons are performed internally by saving in DateTime format.
            DateTime dt;
            // GetExpirationDateString formats the date in local time for the current culture, and
            // TryParse reads it back with that same culture. If parsing fails, the previous value
            // is kept, which on a fresh object is DateTime.MinValue.
            if (DateTime.TryParse(_serverExpirationDateString, out dt))
            {
                _serverExpirationDate = dt;
            }
        }

        /// <summary>
        /// SetRootData
        /// </summary>
        /// <param name="chain"></param>
        public void SetRootData(X509Chain chain)
        {
            // Get the last chain information
            if (chain.ChainElements.Count > 0)
            {
                // Only the last chain element is read, which is the root end of a built chain.
                // With an empty chain the root fields keep their previous values. Subject and
                // Thumbprint are copied out as strings before the using block disposes the
                // X509Certificate2.
                using (var last = new X509Certificate2(chain.ChainElements[chain.ChainElements.Count - 1].Certificate))
                {
                    _rootSubject = last.Subject;
                    // The thumbprint is the hex SHA-1 hash of the certificate, so it identifies
                    // this exact root certificate and not just its name.
                    _rootThumbprint = last.Thumbprint;
                }
            }
        }

        #endregion code

    }
}
