/*
 * Autofac calls Start when the container is built; Start asks the orchestrator about the current
 * host and stores the answers in static properties that the rest of the process reads. Under
 * Kubernetes, kubectl get pod $HOSTNAME yields six comma-separated pod fields. Under Docker,
 * docker inspect yields only the image. KubernetesCommandsFactory reads Name, and
 * ContainerCommandExecutor reads ReleaseName. The constructor resets every static to empty, and
 * any failure is only logged, leaving the values empty.
 */
using Autofac;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;

public sealed class ContainerInitializer : IStartable
{
    private readonly IContainerConfig _containerConfig;

    private static string _serviceAccountName;
    private static string _serviceAccount;
    private static string _releaseName;
    private static string _namespace;
    private static string _nodeName;
    private static string _image;
    private static string _name;

    private readonly ICommandExecutor _commandExecutor;
    private readonly IExtendedLogger _logger;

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
    /// Each getter here maps a null backing field to empty, so readers never see null.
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

    public void Start()
    {
        // The jsonpath prints pod name, namespace, node, first container image, service account
        // and service account name on one comma-separated line; the doubled braces are
        // interpolation escapes for single braces.
        var command = _containerConfig.IsKubernetes ?
           $"kubectl get pod $HOSTNAME -o=jsonpath='{{.metadata.name}},{{.metadata.namespace}},{{.spec.nodeName}},{{.spec.containers[0].image}},{{.spec.serviceAccount}},{{.spec.serviceAccountName}}'" : "docker inspect -f '{{.Config.Image}}' $HOSTNAME";


        // Start is synchronous, so the call blocks; the Default environment makes the container
        // decorator pass it to the local executor.
        var commandResult = _commandExecutor.ExecuteCommand(new CommandRequest("./", command, ExecutionEnvironment.Default){Root = true }).GetAwaiter().GetResult();

        if (!commandResult.Success)
        {
            _logger.Error("The node name has not been defined!", exception: null, data: commandResult);
            return;
        }

        if (_containerConfig.IsKubernetes)
        {
            KubernetesOutput(commandResult);
        }
        else
        {
            DockerOutput(commandResult);
        }
    }

    private void KubernetesOutput(CommandResult commandResult)
    {
        var values = commandResult.Output.Split(',');

        // Exactly six fields are required; a value containing a comma changes the count, and then
        // nothing is set.
        if (values.Length != 6)
        {
            _logger.Error("Required job values are not defined!", exception: null, data: commandResult);
            return;
        }

        var name = values[0].Trim();
        Name = name;
        SetReleaseName(name);

        Namespace = values[1].Trim();
        NodeName = values[2].Trim();
        Image = values[3].Trim();
        ServiceAccount = values[4].Trim();
        ServiceAccountName = values[5].Trim();
    }

    private void DockerOutput(CommandResult commandResult)
    {
        if (string.IsNullOrEmpty(commandResult.Output))
        {
            _logger.Error("Docker image not defined.", exception: null, data: commandResult);
            return;
        }

        // The Docker output is stored untrimmed.
        Image = commandResult.Output;
    }

    private static void SetReleaseName(string name)
    {
        // The release name is the text before the first case-insensitive "source":
        // "acme-source-resolver-x" gives "acme-", while a match at index 0 or no match gives
        // empty.
        var releaseNameEnd = name.IndexOf("source", StringComparison.InvariantCultureIgnoreCase);

        ReleaseName = releaseNameEnd > 0 ? name[..releaseNameEnd] : string.Empty;
    }
}
