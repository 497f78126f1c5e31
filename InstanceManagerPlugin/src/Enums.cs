namespace InstanceManagerPlugin
{
    /// <summary>
    /// The stages an instance goes through while it is being created.
    /// </summary>
    public enum CreateInstanceStage
    {
    }

    /// <summary>
    /// What the new instance's application does once the instance is created.
    /// </summary>
    public enum PostCreateAppActions
    {
        /// <summary>
        /// The only action defined: the application is left as it is once the instance has been
        /// created.
        /// </summary>
        DoNothing
    }

    /// <summary>
    /// How a container instance's memory limit is applied.
    /// </summary>
    public enum ContainerMemoryPolicy
    {
    }
}
