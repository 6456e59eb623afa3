/*
 * Data shapes that the server's JSON replies are read into, each reply deriving from ApiResult
 * with its Ok flag and Message. GameInfo carries one game's listing, and its Version, Installer,
 * Cover and Hero drive Library's detecting, downloading and image loading, while HashResult and
 * PlayResult serve the hash check and the play pass.
 */
using System.Collections.Generic;

namespace PribeVo.Core
{
    // What the API sends.

    public class ApiResult
    {
        /// <summary>
        /// False means the request failed, and Message says why; Library shows it to the user.
        /// </summary>
        public bool Ok { get; set; }
        public string Message { get; set; }
    }

    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Initials { get; set; }
    }

    public class LoginResult : ApiResult
    {
        public string Token { get; set; }
        public User User { get; set; }
    }

    public class MeResult : ApiResult
    {
        public User User { get; set; }
    }

    public class FileDto
    {
        /// <summary>
        /// The name the setup file is saved under in the downloads folder, with .part added while
        /// it downloads.
        /// </summary>
        public string File { get; set; }
        /// <summary>
        /// Expected length in bytes, used to tell a finished file from a partial one and as the
        /// Range start when resuming.
        /// </summary>
        public long Size { get; set; }
        public long Modified { get; set; }
    }

    public class UpdateNote
    {
        public string Version { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public string Kind { get; set; }
        public long Date { get; set; }
    }

    public class GameInfo
    {
        public string Slug { get; set; }
        public string Name { get; set; }
        public string Tagline { get; set; }
        public string Genre { get; set; }
        public string Status { get; set; }
        public bool Featured { get; set; }
        /// <summary>
        /// Compared with the installed version to decide whether an update is available, and
        /// preferred over the payload's version when installing.
        /// </summary>
        public string Version { get; set; }
        public string Logo { get; set; }
        /// <summary>
        /// Cover and Hero are image URLs; Library only loads them again when one of them changes.
        /// </summary>
        public string Cover { get; set; }
        public string Hero { get; set; }
        public bool ForSale { get; set; }
        public int PriceCents { get; set; }
        public int PriceNowCents { get; set; }
        public bool OnSale { get; set; }
        public int SalePct { get; set; }
        public long? SaleEnds { get; set; }
        public bool Demo { get; set; }
        public string StoreUrl { get; set; }
        public bool Owned { get; set; }
        public string Description { get; set; }
        public List<string> Features { get; set; }
        public List<string> Screenshots { get; set; }
        public string ReqMin { get; set; }
        public string ReqRec { get; set; }
        public string UpdateNotes { get; set; }
        public string BuyUrl { get; set; }
        public List<UpdateNote> Updates { get; set; }
        public long PlaySeconds { get; set; }
        /// <summary>
        /// Null means there is no download yet, so Library will not queue the game.
        /// </summary>
        public FileDto Installer { get; set; }
        public FileDto Updater { get; set; }
    }

    public class StoreResult : ApiResult
    {
        public List<GameInfo> Games { get; set; }
        public string Featured { get; set; }
    }

    public class PlayResult : ApiResult
    {
        /// <summary>
        /// Passed to the game on its command line when it starts; an empty pass counts as refused.
        /// </summary>
        public string Pass { get; set; }
    }

    public class GameResult : ApiResult
    {
        public GameInfo Game { get; set; }
    }

    public class LibraryResult : ApiResult
    {
        /// <summary>
        /// The owned games that Library matches by Slug against its list.
        /// </summary>
        public List<GameInfo> Games { get; set; }
        public List<GameInfo> NotOwned { get; set; }
    }

    public class NewsItem
    {
        public string Type { get; set; }
        public int Id { get; set; }
        public string Summary { get; set; }
        public string Image { get; set; }
        public string Tag { get; set; }
        public string TagKey { get; set; }
        public bool Pinned { get; set; }
        public string Url { get; set; }
        public string Game { get; set; }
        public string GameName { get; set; }
        public string Version { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public string Kind { get; set; }
        public long Date { get; set; }
    }

    public class SyncResult : ApiResult
    {
        public string Stamp { get; set; }
        public bool SignedIn { get; set; }
    }

    public class NewsResult : ApiResult
    {
        public List<NewsItem> News { get; set; }
    }

    public class HashResult : ApiResult
    {
        public string File { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Hex digest compared with the downloaded file, ignoring case; when it is empty, the check
        /// is skipped.
        /// </summary>
        public string Sha256 { get; set; }
    }

    public class BuyResult : ApiResult
    {
        public string Url { get; set; }
    }
}
