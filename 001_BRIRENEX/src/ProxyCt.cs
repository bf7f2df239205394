/*
 * Defines the card-terminal entry that ProxyCtList saves, and the folder helper that both lists
 * use to place their JSON files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NetzProxy;
using BRIRENEX.APP.Models;

public class ProxyCt
{
    public CardterminalBCResponse Ct
    {
        get;
        set;
    }
    public List<ProxyKt> Proxy
    {
        get;
        set;
    }
}


public static class environment
{
    public static string getStdDirectory()
    {
        string tmsupdate_folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); // %program-daten%
        string tmscool_folder = Path.Combine(tmsupdate_folder, "BRIRENEX.NetzProxy");
        // Creating the folder on demand spares Store and Fetch from checking it.
        if (!Directory.Exists(tmscool_folder)) { Directory.CreateDirectory(tmscool_folder); }

        return tmscool_folder;
    }
}
