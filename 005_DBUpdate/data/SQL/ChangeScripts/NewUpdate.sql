UPDATE DatabaseVersionScriptsRun SET ScriptName = 'NewNameForTest' WHERE DatabaseVersionScriptsRunID = 101
