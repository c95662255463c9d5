/*
 * Five license outcomes; Unknown is the zero value, so an unset status reads as Unknown.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using LiteDB;

namespace SelriLio.Services;

public enum LicenseStatus
{
    Unknown,
    Valid,
    Invalid,
    Expired,
    Error
}
