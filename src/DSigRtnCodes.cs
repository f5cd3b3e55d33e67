using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.IO;

namespace TaldaZo
{
    // Summary:
    //     Return codes for the DigitalSignature methods
    public enum DSigRtnCodes
    {
        // Summary:
        //     Success = 0
        Success = 0,
        //
        // Summary:
        //     File Not Found = 1
        FileNotFound = 1,
        //
        // Summary:
        //     InvalidXML = 2
        InvalidXML = 2,
        //
        // Summary:
        //     InvalidSignature = 3
        InvalidSignature = 3,
        //
        // Summary:
        //     InvalidTamperProof = 4
        InvalidTamperProof = 4,
        //
        // Summary:
        //     FileChangedSinceLastSignature = 5
        FileChangedSinceLastSignature = 5,
        //
        // Summary:
        //     UnknownFailure = 6
        UnknownFailure = 6,

    }
}
