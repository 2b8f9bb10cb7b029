using System.Runtime.ExceptionServices;

using CliWrap;
using CliWrap.Buffered;
using CliWrap.Builders;

using Microsoft.Extensions.Logging.Abstractions;

namespace EldeTia.Git;

public partial class GitForWindows : IRepository
{
}
