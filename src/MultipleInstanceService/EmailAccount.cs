/*
 * Supplies an account object that MSAL's public client API can accept through IAccount, built from
 * a user name, an environment and the three identifiers of an AccountId. The three properties are
 * plain read/write wrappers over instance fields. The constructor also writes its identifier
 * arguments into static fields. Those fields therefore hold the most recently created account's
 * values, which the next instance's field initializer uses before its constructor replaces obj.
 */
using System;
using Microsoft.Identity.Client;

namespace MultipleInstanceService
{
    class EmailAccount : IAccount
    {
        string _userid;
        string _env;
        static string _identifier = "00000000-0000-0000-0000-000000000000.00000000-0000-0000-0000-000000000000";
        static string _objectId = "00000000-0000-0000-0000-000000000000";
        static string _tenantID = "00000000-0000-0000-0000-000000000000";
        AccountId obj = new AccountId(_identifier, _objectId, _tenantID);

        public EmailAccount(string userid, string env, string identifier, string objectId, string tenantID)
        {
            _userid = userid;
            _env = env;
            _identifier = identifier;
            _objectId = objectId;
            _tenantID = tenantID;
            obj = new AccountId(identifier, objectId, tenantID);
        }

        public AccountId HomeAccountId
        {
            get
            {
                return obj;
            }
            set
            {
                obj = value;
            }
        }
        public string Username
        {
            get
            {
                return _userid;
            }
            set
            {
                _userid = value;
            }
        }             
        public string Environment
        {
            get
            {
                return _env;
            }
            set
            {
                _env = value;
            }
        }               
    }
}
