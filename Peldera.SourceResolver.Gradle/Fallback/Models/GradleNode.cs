/*
 * Tree of named nodes that GradleParserService builds from a build file; parent links let the
 * parser climb back up on each closing brace.
 */
namespace Peldera.SourceResolver.Gradle.Fallback.Models;

public sealed class GradleNode
{
	public string Name { get; }
	private GradleNode _parent;

	private List<GradleNode> _children;

	public GradleNode(string name, GradleNode parent = null)
	{
		Name = name;
		_parent = parent;
		_children = new List<GradleNode>();
	}

	public void AppendChildNode(GradleNode node)
	{
		if (_children == null) _children = new List<GradleNode>();
		_children.Add(node);
		// Overrides any parent passed to the child's constructor.
		node._parent = this;
	}

	public GradleNode GetParent() => _parent;

	public IReadOnlyCollection<GradleNode> Children => _children.AsReadOnly();

	public override string ToString()
	{
		return Name;
	}
}
