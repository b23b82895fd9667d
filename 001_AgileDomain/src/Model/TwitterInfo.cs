/*
 * Holds a Twitter account id with its token and token secret.
 */
namespace Agile.Domain.Model {
    public class TwitterInfo {
        public virtual long Id { get; set; }
        public virtual string Token { get; set; }
        public virtual string TokenSecret { get; set; }
    }
}
