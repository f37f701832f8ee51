/*
 * A user with their accounts, API access and secret keys, and the time those keys were generated,
 * plus creation and update times.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    public class UserApiKeysResult
    {
        public int UserId { get; set; }
        public string Email { get; set; }
        public string FullName { get; set; }
        public List<AccountModel> Accounts { get; set; }
        public string ApiAccessKey { get; set; }
        public string ApiSecretKey { get; set; }
        public DateTimeOffset ApiKeysGenerated { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
