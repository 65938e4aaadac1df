/*
 * Lists four hash choices, numbered 0 (Sha512) through 3 (Md5).
 */
namespace Meltelix.Core.Infrastructure.Security;

public enum HashAlgorithm
{
    Sha512,
    Sha256,
    Sha384,
    Md5
}
