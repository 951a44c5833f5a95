/*
 * Carries the repository URLs read from JSON; the parameterless constructor starts with an empty
 * sequence, so a missing property never leaves it null.
 */
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver.Maven.PrivateRepositoryChecker.Dto
{
    public class RepositoriesDto
    {
        public IEnumerable<string> Repositories { get; set; }

        public RepositoriesDto() : this(Enumerable.Empty<string>())
        {
        }

        public RepositoriesDto(IEnumerable<string> repositories)
        {
            Repositories = repositories;
        }
    }
}
