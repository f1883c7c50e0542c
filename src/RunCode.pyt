# -*- coding: utf-8 -*-
"""Code toolbox of the ZallaNor add-in: its one tool runs a Python script file inside ArcGIS Pro,
where arcpy.mp.ArcGISProject('CURRENT') is the open project. The add-in writes the bridge's code
(execute_code, apply_symbology) to a file in its rpc folder and runs this tool on it through
geoprocessing; what the script prints comes back as the tool's messages, and an exception makes the
tool fail with it as the error."""
import contextlib
import io

import arcpy


class Toolbox(object):
    def __init__(self):
        self.label = "ZallaNor código"
        self.alias = "zallanorcodigo"
        self.tools = [RunCode]


class RunCode(object):
    def __init__(self):
        self.label = "Ejecutar código"

    def getParameterInfo(self):
        return [arcpy.Parameter(displayName="Script", name="script", datatype="DEFile", parameterType="Required", direction="Input")]

    def execute(self, parameters, messages):
        path = parameters[0].valueAsText
        output = io.StringIO()
        try:
            with open(path, encoding="utf-8") as script, contextlib.redirect_stdout(output):
                exec(compile(script.read(), path, "exec"), {"__name__": "__main__", "__file__": path})
        finally:
            if output.getvalue():
                arcpy.AddMessage(output.getvalue().rstrip("\n"))
