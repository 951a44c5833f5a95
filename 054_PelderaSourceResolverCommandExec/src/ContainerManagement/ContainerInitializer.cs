/*
 * Discovers, once at startup, the identity of the container the resolver itself runs in, and
 * publishes it through static properties that ContainerCommandExecutor reads. Under Kubernetes it
 * asks kubectl for the current pod's name, namespace, node, first container image and service
 * accounts as one comma-separated line. Under Docker it only reads the image. Any failure is
 * logged and every value stays empty.
 */
using Autofac;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;

public sealed class ContainerInitializer : IStartable
{
    private readonly ICommandExecutor _commandExecutor;
    private readonly IContainerConfig _containerConfig;
    private readonly IExtendedLogger _logger;
    /// <summary>
    /// Static so other classes can read the values without a reference; each construction resets
    /// them to empty before Start fills them.
    /// </summary>
    private static string _serviceAccountName;
    private static string _serviceAccount;
    private static string _releaseName;
    private static string _namespace;
    private static string _nodeName;
    private static string _image;
    private static string _name;

    public ContainerInitializer(
        ICommandExecutor commandExecutor,
        IContainerConfig containerConfig,
        IExtendedLogger logger)
    {
        _commandExecutor = commandExecutor;
        _containerConfig = containerConfig;
        _serviceAccountName = string.Empty;
        _serviceAccount = string.Empty;
        _releaseName = string.Empty;
        _namespace = string.Empty;
        _nodeName = string.Empty;
        _image = string.Empty;
        _name = string.Empty;
        _logger = logger;
    }

    /// <summary>
    /// Each getter returns empty instead of null.
    /// </summary>
    public static string Name
    {
        get => string.IsNullOrEmpty(_name) ? string.Empty : _name;
        private set => _name = value;
    }

    public static string ReleaseName
    {
        get => string.IsNullOrEmpty(_releaseName) ? string.Empty : _releaseName;
        private set => _releaseName = value;
    }

    public static string Namespace
    {
        get => string.IsNullOrEmpty(_namespace) ? string.Empty : _namespace;
        private set => _namespace = value;
    }

    public static string NodeName
    {
        get => string.IsNullOrEmpty(_nodeName) ? string.Empty : _nodeName;
        private set => _nodeName = value;
    }

    public static string Image
    {
        get => string.IsNullOrEmpty(_image) ? string.Empty : _image;
        private set => _image = value;
    }

    public static string ServiceAccount
    {
        get => string.IsNullOrEmpty(_serviceAccount) ? string.Empty : _serviceAccount;
        private set => _serviceAccount = value;
    }

    public static string ServiceAccountName
    {
        get => string.IsNullOrEmpty(_serviceAccountName) ? string.Empty : _serviceAccountName;
        private set => _serviceAccountName = value;
    }

    /// <summary>
    /// Called by Autofac because the class is registered as IStartable; it blocks on the async call
    /// until the lookup finishes.
    /// </summary>
    public void Start()
    {
        var command = _containerConfig.IsKubernetes
            ? @"kubectl get pod $HOSTNAME -o=jsonpath='{.metadata.name},{.metadata.namespace},{.spec.nodeName},{.spec.containers[0].image},{.spec.serviceAccount},{.spec.serviceAccountName}'"
            : @"docker inspect -f '{{.Config.Image}}' $HOSTNAME";

        // ExecutionEnvironment.Default makes the container decorator pass this request straight to
        // the local executor, which matters because the container names are not known yet.
        var commandResult = _commandExecutor.ExecuteCommand(new CommandRequest("./", command, ExecutionEnvironment.Default)
        {
            Root = true
        }).GetAwaiter().GetResult();

        if (commandResult.Success)
        {
            if (_containerConfig.IsKubernetes)
            {
                KubernetesOutput(commandResult);
            }
            else
            {
                DockerOutput(commandResult);
            }
        }
        else
        {
            // A failed lookup logs the whole result as context and leaves every static value
            // empty.
            _logger.Error(
                $"The node name has not been defined!",
                context: commandResult);
        }
    }

    private void KubernetesOutput(CommandResult commandResult)
    {
        var array = commandResult.Output.Split(',');
        // All six fields must be present; any other count, for example from a comma inside a
        // value, sets nothing, so no value is ever filled in part.
        if (array.Length is not 6)
        {
            _logger.Error(
                $"Required job values are not defined!",
                context: commandResult);
            return;
        }

        var jobName = array[0].Trim();
        Name = jobName;
        SetReleaseName(jobName);

        Namespace = array[1].Trim();
        NodeName = array[2].Trim();
        Image = array[3].Trim();
        ServiceAccount = array[4].Trim();
        ServiceAccountName = array[5].Trim();
    }

    private void DockerOutput(CommandResult commandResult)
    {
        if (string.IsNullOrEmpty(commandResult.Output))
        {
            _logger.Error(
                $"Docker image not defined.",
                context: commandResult);
            return;
        }

        // The raw output is stored without trimming, and in Docker mode Name and ReleaseName stay
        // empty.
        Image = commandResult.Output;
    }

    private static void SetReleaseName(string name)
    {
        // Example: "rel-a-source-x" finds "source" at index 6 and yields "rel-a-"; a name that
        // starts with "source" (index 0) or lacks it (-1) yields empty.
        var index = name.IndexOf("source", StringComparison.InvariantCultureIgnoreCase);
        ReleaseName = index > 0 ? name.Substring(0, index) : string.Empty;
    }
}
