/*
 * Groups test classes into the xUnit collection "App", which never runs in parallel with other
 * tests, since its members, like AppConfigTests, change process environment variables and the
 * static AppConfig.
 */
namespace Synotec.Tests;

[CollectionDefinition("App", DisableParallelization = true)]
public class AppCollection { }
