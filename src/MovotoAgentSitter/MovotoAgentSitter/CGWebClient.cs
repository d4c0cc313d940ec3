namespace MovotoAgentSitter
{
    // The project's own web client: Program.cs calls DownloadString(url) and DownloadFile(url, path).
    class CGWebClient : System.Net.WebClient
    {
    }
}
