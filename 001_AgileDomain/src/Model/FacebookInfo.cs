/*
 * Holds a Facebook account id, an access token and its expiration time.
 */
using System;

namespace Agile.Domain.Model {
    public class FacebookInfo {
        public virtual long Id { get; set; }
        public virtual string AccessToken { get; set; }
        public virtual DateTime Expiration { get; set; }
    }
}
