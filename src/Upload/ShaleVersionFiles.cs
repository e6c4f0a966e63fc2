using ShalePlugin.Core;

namespace ShalePlugin.Upload;
