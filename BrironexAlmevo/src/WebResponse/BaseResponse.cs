/*
 * Empty base class for response types; LoginResponse derives from it.
 */
using RestSharp.Deserializers;

namespace Brironex.Almevo.WebResponse
{
    class BaseResponse
    {

    }
}
