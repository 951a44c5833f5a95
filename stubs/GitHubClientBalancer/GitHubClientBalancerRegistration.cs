// Stand-in for Peldera.SourceResolver.GitHubClientBalancer, the maker's GitHub API client that spreads calls over
// several tokens (not served, and GitHub is out of reach here). The Carthage registrar calls RegisterGithubClientBalancer;
// nothing in this program resolves the client, so the stand-in registers nothing. Carthage fetches packages with git.
using Autofac;

namespace Peldera.SourceResolver.GitHubClientBalancer.Autofac;

public static class GitHubClientBalancerRegistration
{
    public static ContainerBuilder RegisterGithubClientBalancer(this ContainerBuilder builder) => builder;
}
