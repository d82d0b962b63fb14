"from " + "package"
