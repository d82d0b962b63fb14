namespace DataCommon
{
    public class CheckUkeyResponse : BaseResponse
    {
    }
    //注：详见BaseResponse
}
