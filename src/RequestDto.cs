/*
 * Body text, original stream and status code of one request.
 */
using System.IO;

namespace QopsModule
{
    public class RequestDto
    {
        public string Body { get; set; }
        public Stream Original { get; set; }
        public int StatusCode { get; set; }
    }
}
