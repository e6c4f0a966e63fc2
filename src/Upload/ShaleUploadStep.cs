namespace ShalePlugin.Upload;

/// <summary>
/// What the uploader does after one attempt at a file: stop, renew the grant, try again, or give up.
/// </summary>
public enum ShaleUploadStep
{
    Done,
    Renew,
    Retry,
    GiveUp,
}
