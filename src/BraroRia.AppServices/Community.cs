/*
 * Fixed welcome text, a tagline, a summary of the app's features and a prompt to follow two social
 * accounts, kept as constants together with those accounts' addresses.
 */
namespace BraroRia.AppServices;

public static class Community
{
    public const string WelcomeTitle = "Welcome to BraroRia";
    public const string Tagline = "Your all-in-one ASIC mining platform";
    public const string WelcomeBody = "Discover your miners, monitor performance, manage pools and workers, and understand miner logs in one place.";
    public const string FollowMessage = "Follow us on Instagram and Reddit for new releases, guides and product news.";
    public const string Instagram = "https://www.instagram.com/appvendor/";
    public const string Reddit = "https://www.reddit.com/user/appvendor/";
}
