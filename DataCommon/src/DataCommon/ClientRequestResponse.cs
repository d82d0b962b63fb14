namespace DataCommon;

/// <summary>
/// Pairs a relayed request with the response that answered it.
/// </summary>
public record ClientRequestResponse(ClientRequest Request, ClientResponse Response);
