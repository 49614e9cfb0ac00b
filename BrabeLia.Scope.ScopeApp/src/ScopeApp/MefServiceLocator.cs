using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using CommonServiceLocator;

namespace ScopeApp {
    /// <summary>
    /// Lets ServiceLocator hand out the parts of the MEF container; a shared part is one instance
    /// for every caller.
    /// </summary>
    internal class MefServiceLocator : ServiceLocatorImplBase {
        private readonly CompositionContainer container;

        public MefServiceLocator(CompositionContainer container) {
            this.container = container;
        }

        protected override object DoGetInstance(Type serviceType, string key) {
            return container.GetExports(serviceType, null, key ?? AttributedModelServices.GetContractName(serviceType)).Single().Value;
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType) {
            return container.GetExports(serviceType, null, AttributedModelServices.GetContractName(serviceType)).Select(e => e.Value);
        }
    }
}
