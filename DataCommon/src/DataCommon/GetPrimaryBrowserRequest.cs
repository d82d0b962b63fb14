namespace DataCommon
{
    public class GetPrimaryBrowserRequest
    {
        public string UserName { get; set; }
    }
}
