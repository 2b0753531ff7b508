using Godot;
using System.Collections.Generic;
using System.Text.Json;

public static class FileHandler {
    private const string ScriptDirectory = "user://scripts";
    private const string ScriptExtension = ".json";

    public static void CreateScriptDirectory() {
        DirAccess.MakeDirRecursiveAbsolute(ScriptDirectory);
    }

    public static void SaveProgram(string filename, string content) {
        CreateScriptDirectory();

        using FileAccess file = FileAccess.Open(GetProgramPath(filename), FileAccess.ModeFlags.Write);
        
        // Write mode creates or truncates the file; a null handle means the open failed and the
        // content is dropped without notice.
        if(file == null) {
            return;
        }

        file.StoreString(content);
        file.Flush();
    }

    public static List<string> LoadProgramNames() {
        CreateScriptDirectory();

        List<string> scriptNames = new List<string>();
        DirAccess directory = DirAccess.Open(ScriptDirectory);

        if (directory == null) {
            return scriptNames;
        }

        directory.ListDirBegin();

        while (true) {
            string fileName = directory.GetNext();

            // GetNext returns an empty string once the listing is exhausted, which ends the loop.
            if (fileName == "") {
                break;
            }

            if (directory.CurrentIsDir()) {
                continue;
            }

            if (fileName.EndsWith(ScriptExtension)) {
                // Removing the extension gives the bare name that LoadProgram and DeleteProgram
                // expect, e.g. "mine.json" is listed as "mine".
                scriptNames.Add(fileName.Replace(ScriptExtension, ""));
            }
        }

        directory.ListDirEnd();

        return scriptNames;
    }

    public static string LoadProgram(string name) {
        CreateScriptDirectory();

        string filePath = GetProgramPath(name);

        // An empty string stands for a missing file, an unopenable file and an empty program
        // alike.
        if (!FileAccess.FileExists(filePath)) {
            return "";
        }

        using FileAccess file = FileAccess.Open(filePath, FileAccess.ModeFlags.Read);

        if(file == null) {
            return "";
        }

        return file.GetAsText();
    }

    public static bool DeleteProgram(string name) {
        CreateScriptDirectory();

        if (!FileAccess.FileExists(GetProgramPath(name))) {
            return false;
        }

        DirAccess directory = DirAccess.Open(ScriptDirectory);

        if(directory == null) {
            return false;
        }

        // Remove takes a name relative to the opened folder, so name plus extension is the same
        // file that GetProgramPath checked above; any result other than Ok is reported as false.
        return directory.Remove(name + ScriptExtension) == Error.Ok;
    }

    private static string GetProgramPath(string filename) {
        return ScriptDirectory + "/" + filename + ScriptExtension;
    }
}
