using System.Net.Http;

namespace ShalePlugin.Upload;
