# Stand-in for the Exchange Server 2010 management snap-in: it holds no commands, so the command line runs any PowerShell command.
