
/*
 * Names the three HTTP request forms: GET, POST and multipart POST.
 */
namespace Valnerel.HTTP
{
    public enum HTTPRequestType
    {
        Get, Post, MultipartPost
    };
}
