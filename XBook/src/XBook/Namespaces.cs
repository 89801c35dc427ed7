// Namespaces that several plugins import; nothing in them is used.
namespace PELSAREX_XBook { }
namespace JALVIRELSystem { }
