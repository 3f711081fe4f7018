namespace RenneNix
{
    /// <summary>
    /// One entry of the connector's "Accounts" parameter (a JSON list): the document type symbol
    /// used for the orders of one Allegro account.
    /// </summary>
    public class AccountConfiguration
    {
        public string AccountLogin;
        public string DocTypeSymbol;
    }
}
