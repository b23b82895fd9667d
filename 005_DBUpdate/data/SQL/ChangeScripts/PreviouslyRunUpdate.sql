UPDATE DatabaseVersion SET BuildVersion = BuildVersion WHERE DatabaseVersionID = 0
