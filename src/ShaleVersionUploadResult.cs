using ShalePlugin.Projects;
