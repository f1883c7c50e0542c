"""Stand-in of the ZallaNor plugin for QGIS (another product, not available here): a plugin that
QGIS can load and that does nothing."""


class _Plugin(object):
    def __init__(self, iface):
        self.iface = iface

    def initGui(self):
        pass

    def unload(self):
        pass


def classFactory(iface):
    return _Plugin(iface)
